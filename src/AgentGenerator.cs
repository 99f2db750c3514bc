/*
 * Reads the agent count and type from the Sync node, then creates that many copies of the chosen
 * prefab as children at random spots. Input events then move a current index through the array,
 * and the camera follows the selected agent. The debugRaycasts flag is shared between the toggle
 * and the switches, so the raycast drawing moves along with the selection. Key actions can also
 * kill the current agent or free the camera.
 */
using Godot;

public class AgentGenerator : Node
{
    private PackedScene AgentPrefab;
    private string prefabPath;
    private int AgentCount;
    private string AgentType;
    private RandomNumberGenerator Rng;
    private Spatial[] agents;
    private int currentAgentIndex;
    [Export] private string nextAgentAction = "ui_focus_next";
    [Export] private string prevAgentAction = "ui_focus_prev";
    [Export] private string killAgentAction = "kill_agent";
    [Export] private string freeCamAction = "free_cam";
    private bool debugRaycasts;
    private Camera camera;

    public override void _Ready()
    {
        Node sync = GetNode("/root/Spatial/Sync");
        // nb_agents and agent_type are properties of the Sync node, read once here.
        AgentCount = (int)sync.Get("nb_agents");
        AgentType = (string)sync.Get("agent_type");

        // Only these two agent types pick a prefab; any other value leaves prefabPath unset and
        // loads no agent.
        if (AgentType == "countbased")
        {
            prefabPath = "res://Prefabs/ExplorationAgent.tscn";
        }
        else if (AgentType == "countbased-augmented")
        {
            prefabPath = "res://Prefabs/AugmentedExplorationAgent.tscn";
        }
        else
        {
            GD.Print("Not loading any agent");
            AgentCount = 0;
        }

        AgentPrefab = GD.Load<PackedScene>(prefabPath);
        Rng = new RandomNumberGenerator();

        //Create agents
        agents = new Spatial[AgentCount];
        for (int i = 0; i < AgentCount; i++)
        {
            var agent = AgentPrefab.Instance<SmartNavMotion>();
            // Each agent starts 2 units up, at x and z drawn from -10 to 10.
            agent.Translation = new Vector3(
                Rng.RandfRange(-10, 10),
                2,
                Rng.RandfRange(-10, 10));
            // Adds a random yaw from 0 to 2π to the prefab's own rotation instead of replacing it.
            agent.Rotation += Vector3.Up * Rng.RandfRange(0, Mathf.Pi * 2);
            AddChild(agent);
            agents[i] = agent;
        }

        // The camera is a sibling of this node.
        camera = GetNode<Camera>("../Camera");
        currentAgentIndex = 0;
    }

    public void SetDebug(Spatial agent, bool value)
    {
        // The agent must have a child named RaycastCollector.
        agent.GetNode<SquareDiamondRaycastCollector>("RaycastCollector")
            .debugRayCasts = value;
    }

    public override void _Input(InputEvent @event)
    {
        // With no agents there is none to switch to, kill or draw.
        if (agents.Length == 0) return;
        if (@event.IsActionPressed(prevAgentAction))
        {
            // The old agent's drawing is turned off first, so only one agent draws at a time.
            SetDebug(agents[currentAgentIndex], false);
            // Adding Length keeps the left side non-negative, because C# % keeps the dividend's
            // sign: with 3 agents, index 0 gives (0+3-1)%3 = 2.
            currentAgentIndex = (currentAgentIndex + agents.Length - 1) % agents.Length;
            SetDebug(agents[currentAgentIndex], debugRaycasts);
            GD.Print($"switching to agent {currentAgentIndex}");
            camera.Call("set_privot", agents[currentAgentIndex]);
        }
        else if (@event.IsActionPressed(nextAgentAction))
        {
            SetDebug(agents[currentAgentIndex], false);
            // With 3 agents, index 2 wraps to 0.
            currentAgentIndex = (currentAgentIndex + 1) % agents.Length;
            SetDebug(agents[currentAgentIndex], debugRaycasts);
            GD.Print($"switching to agent {currentAgentIndex}");
            camera.Call("set_privot", agents[currentAgentIndex]);
        }

        // These checks are not else-if, so one event can match several actions.
        if (@event.IsActionPressed(killAgentAction))
        {
            GD.Print($"killing agent {currentAgentIndex}");
            agents[currentAgentIndex].GetNode<AugmentedExplorationAgent>("RLAgent")?.killAgent();
        }

        if (@event.IsActionPressed(freeCamAction))
        {
            camera.Call("freecam");
        }

        if (@event.IsActionPressed("debug_raycasts"))
        {
            debugRaycasts = !debugRaycasts;
            SetDebug(agents[currentAgentIndex], debugRaycasts);
        }
    }
}
