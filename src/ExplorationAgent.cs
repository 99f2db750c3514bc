using System;
using System.Collections.Generic;
using Godot;
using TordaVik.MapGenerator;

// Exploration agent rewarded for visiting new cells of the map.
public class ExplorationAgent : GodotAgent
{
    [Export] private int maxStepsNotProgressing = 3000;
    [Export] private float playGroundSize = 40f;
    [Export] public float maxVelocity = 50f;
    [Export] public float maxAcceleration = 500f;

    // Maximum number of steps per episode:
    // 75000 when not episodic, 25000 when episodic
    private int max_episode_steps;
    private int episodic;

    /// <summary>
    /// One counter per cell of 5 units. When not episodic it is never cleared, so counts build up
    /// across episodes.
    /// </summary>
    private int[,] heatmap = new int[32, 32];

    // used to keep track of the previous action taken by the Model
    private float[] previousAction;

    private Vector3 previousVelocity;
    private Vector3 acceleration;

    private Vector3 rounded_agent_pos;
    private Vector3 abs_rounded_agent_pos;

    private int nbStepsNotProgressing;
    public int agentId;

    private bool hasDied;

    private bool _done;
    private int _stepCount;
    private float cur_reward;

    private int cur_spawn_goal_index;

    public SmartNavMotion motion;
    private SquareDiamondRaycastCollector ray_collector;
    private MapLoader mapLoader;
    private Node DebugDraw;
    private Godot.Collections.Array jumpPads;

    // Called when the node is added to the scene for the first time.
    // Initialization here.
    public override void _Ready()
    {
        motion = GetParent<SmartNavMotion>();
        ray_collector = GetNode<SquareDiamondRaycastCollector>("../RaycastCollector");
        mapLoader = GetNode<MapLoader>("/root/Spatial/MapLoader");
        DebugDraw = GetNode("/root/DebugDraw");
        jumpPads = GetTree().GetNodesInGroup("jumppad");

        var sync = GetNode("/root/Spatial/Sync");
        episodic = (int)sync.Get("episodic");
        if (episodic == 0)
        {
            max_episode_steps = 75000;
        }
        else
        {
            max_episode_steps = 25000;
        }

        reset();
    }

    // Updates the heatmap, the reward and the done state every frame.
    public override void _Process(float delta)
    {
        if (_done) return;
        _stepCount++;

        Vector3 agent_pos = motion.GlobalTransform.origin;
        // Snaps the position to the nearest multiple of 5, for example x = 12.6 becomes 15.
        rounded_agent_pos = new Vector3(
            Mathf.Round(agent_pos.x / 5) * 5,
            Mathf.Round(agent_pos.y / 5) * 5,
            Mathf.Round(agent_pos.z / 5) * 5
            );
        // Absolute values fold negative coordinates onto positive ones, so x = -5 and x = 5 share
        // a heatmap column.
        abs_rounded_agent_pos = new Vector3(
            Mathf.Abs(rounded_agent_pos.x),
            Mathf.Abs(rounded_agent_pos.y),
            Mathf.Abs(rounded_agent_pos.z)
            );

        // After snapping, (x + 10) is a multiple of 5, so the modulo term is 0 and the index is x
        // / 5 + 2. For example x = 15 gives 5. Within the fail bounds the index is at most 26.
        int index_x = ((int)abs_rounded_agent_pos.x + 10) / 5 + ((int)abs_rounded_agent_pos.x + 10) % 5;
        int index_z = ((int)abs_rounded_agent_pos.z + 10) / 5 + ((int)abs_rounded_agent_pos.z + 10) % 5;

        // Episodic mode pays 1 only for the first visit to a cell. A revisit counts as a step
        // without progress.
        if (heatmap[index_x, index_z] > 0)
        {
            nbStepsNotProgressing += 1;
        }
        else if (episodic == 1)
        {
            cur_reward += 1;
        }

        // Count-based reward when not episodic
        if (episodic == 0)
        {
            // The count is read before the increment, so the first visit pays 1, the second about
            // 0.71, and the fourth 0.5.
            cur_reward += 1f / Mathf.Sqrt(heatmap[index_x, index_z] + 1);
        }

        heatmap[index_x, index_z]++;

        // Finite difference over the frame. It must run before previousVelocity is overwritten.
        acceleration = (motion.CharacterVelocity - previousVelocity) / delta;
        previousVelocity = motion.CharacterVelocity;

        // Once done, _Process returns early, so the heatmap and reward stay frozen until
        // set_done_false is called.
        if (check_fail())
        {
            _done = true;
        }

    }

    // Passes the action on to the motion controller and remembers it.
    public override void set_action(Godot.Collections.Dictionary<string, float> action)
    {
        // The order jump, forward, rotate, strafe is the layout SetModelAction receives and the
        // one echoed into the observation.
        float[] model_action = new float[4];
        model_action[0] = action["jump"];
        model_action[1] = action["forward"];
        model_action[2] = action["rotate"];
        model_action[3] = action["strafe"];

        motion.SetModelAction(model_action);
        // Copies into the existing array, so previousAction must already be allocated by reset.
        Array.Copy(model_action, previousAction, model_action.Length);
    }


    // Check if the episode has failed
    protected bool check_fail()
    {
        // These bounds test the snapped position. x = -7 rounds to -5 and passes, while x = -8
        // rounds to -10 and fails.
        if (rounded_agent_pos.y < -10) // if agent goes below the solid map, the episode fails
        {
            GD.Print("Agent pos y smaller than -10");
            return true;
        }
        if (rounded_agent_pos.x > 120) // if agent goes outside of the map, the episode fails
        {
            GD.Print("Agent pos x bigger tha 120");
            return true;
        }
        if (rounded_agent_pos.x < -5) // if agent goes outside of the map, the episode fails
        {
            GD.Print("Agent pos x smaller than -5");
            return true;
        }
        if (rounded_agent_pos.z < -120) // if agent goes outside of the map, the episode fails
        {
            GD.Print("Agent pos z smaller than -120");
            return true;
        }
        if (rounded_agent_pos.z > 5) // if agent goes outside of the map, the episode fails
        {
            GD.Print("Agent pos z bigger than 5");
            return true;
        }
        if (hasDied)
        {
            GD.Print("Agent dies");
            return true;
        }
        // The step limit is checked last, so a fall or death on the same step is the reason
        // printed.
        if (_stepCount > max_episode_steps)
        {
            GD.Print("Max steps reached");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only sets a flag. The episode ends on the next _Process call, through check_fail.
    /// </summary>
    public void killAgent()
    {
        hasDied = true;
    }

    // Tells whether the agent has finished its episode.
    public override bool get_done()
    {
        return _done;
    }

    // Clears the done flag and starts the next episode.
    public override void set_done_false()
    {
        _done = false;
        reset();
    }

    // Switching to the model disables the player input.
    public override void set_heuristic(string heuristic)
    {
        if (heuristic == "model")
        {
            motion.DisablePlayerInput();
        }
    }

    /// <summary>
    /// Called from _Ready and set_done_false. It draws the next spawn point from the shared
    /// MapLoader and lifts the character 1 unit above it.
    /// </summary>
    protected void reset()
    {
        _stepCount = 0;
        previousAction = new float[4] { 0.0f, 0.0f, 0.0f, 0.0f };
        previousVelocity = Vector3.Zero;
        acceleration = Vector3.Zero;
        nbStepsNotProgressing = 0;
        cur_reward = 0f;

        // Only episodic mode starts each episode with an empty heatmap.
        if (episodic == 1)
        {
            heatmap = new int[32, 32];
        }

        var spawn_goal_pair = mapLoader.GetNextSpawnGoalPair();
        Vector3 spawn = spawn_goal_pair[0];

        hasDied = false;

        motion.Reset();
        motion.Translation = spawn + Vector3.Up;
        motion.Rotation = Vector3.Up * mapLoader.Rng.RandfRange(0, Mathf.Pi * 2);
    }

    public int GetObsSize()
    {
        if (ray_collector == null)
        {
            ray_collector = GetNode<SquareDiamondRaycastCollector>("../RaycastCollector");
        }
        var rayObs = ray_collector.GetRayCount();

        // 21 vector values after the rays. This must match the size declared in get_obs_space.
        return rayObs + 21;
    }

    public override Godot.Collections.Dictionary get_obs_space()
    {
        return new Godot.Collections.Dictionary(){
            {"raycast_obs", new Godot.Collections.Dictionary(){
                {"size", new int[] {3, 8, 8}},
                {"space", "box"}
            }},
            {"vector_obs", new Godot.Collections.Dictionary(){
                {"size", new int[] {21}},
                {"space", "box"}
            }}
        };
    }

    public int ObserveVector3(float[] observation, int offset, Vector3 vector)
    {
        observation[offset] = vector.x;
        observation[offset + 1] = vector.y;
        observation[offset + 2] = vector.z;
        return 3;
    }

    /// <summary>
    /// The layout is fixed: rays, velocity, snapped position, cell indices, acceleration, previous
    /// action, motion data, then jump pad distance and direction.
    /// </summary>
    public override Godot.Collections.Dictionary<string, Godot.Collections.Array> get_obs()
    {
        // Build up observation vector
        float[] observation = new float[GetObsSize()];

        // Collect the information from the character and
        // stuff it into the observation vector.
        // It's important that the vector is the same length with the same
        // types of information in each index across resets.
        
        int offset = 0;
        offset += ray_collector.CollectRayCasts(observation, 0);
        offset += ObserveVector3(observation, offset, motion.CharacterVelocity / maxVelocity);
        Vector3 agent_pos = motion.GlobalTransform.origin;
        // Overwrites the value that _Process used, with the position at the time of the
        // observation.
        rounded_agent_pos = new Vector3(
            Mathf.Round(agent_pos.x / 5) * 5,
            Mathf.Round(agent_pos.y / 5) * 5,
            Mathf.Round(agent_pos.z / 5) * 5
            );
        abs_rounded_agent_pos = new Vector3(
            Mathf.Abs(rounded_agent_pos.x),
            Mathf.Abs(rounded_agent_pos.y),
            Mathf.Abs(rounded_agent_pos.z)
            );
        offset += ObserveVector3(observation, offset, abs_rounded_agent_pos);
        int index_x = ((int) abs_rounded_agent_pos.x + 10) / 5 + ((int) abs_rounded_agent_pos.x + 10) % 5;
        int index_z = ((int) abs_rounded_agent_pos.z + 10) / 5 + ((int) abs_rounded_agent_pos.z + 10) % 5;
        observation[offset++] = index_x;
        observation[offset++] = index_z;
        offset += ObserveVector3(observation, offset, acceleration / maxAcceleration);
        Array.Copy(previousAction, 0, observation, offset, previousAction.Length);
        offset += previousAction.Length;
        
        // CollectObservations returns the new absolute offset rather than a count, so its result
        // is assigned, not added.
        offset = motion.CollectObservations(observation, offset);

        Vector3 nearestJumpPadVector = new Vector3(0, 0, 0);
        // With no jump pads, the distance stays infinite and the direction stays zero.
        float distanceToJumpPad = float.PositiveInfinity;
        foreach (JumpPad jumpPad in jumpPads)
        {
            // XformInv gives the pad's position in the character's local frame, so the direction
            // is relative to its heading.
            Vector3 relativeJumpPadPos = motion.Transform.XformInv(jumpPad.GlobalTransform.origin);
            float dist = relativeJumpPadPos.Length();
            if (dist < distanceToJumpPad)
            {
                nearestJumpPadVector = relativeJumpPadPos.Normalized();
                distanceToJumpPad = dist;
            }
        }

        observation[offset++] = distanceToJumpPad / playGroundSize;
        offset += ObserveVector3(observation, offset, nearestJumpPadVector.Normalized());

        return new Godot.Collections.Dictionary<string, Godot.Collections.Array>(){
            {"obs", new Godot.Collections.Array(observation)},
        };
    }

    public override float get_reward()
    {
        return cur_reward;
    }

    // Resets the reward back to 0.
    public override void zero_reward()
    {
        cur_reward = 0f;
    }

    // Four continuous actions: jump, forward, rotate and strafe.
    public override Godot.Collections.Dictionary get_action_space()
    {
        return new Godot.Collections.Dictionary(){
            {"jump", new Godot.Collections.Dictionary(){
                {"size", 1},
                {"action_type", "continuous"}
            }},
            {"forward", new Godot.Collections.Dictionary(){
                {"size", 1},
                {"action_type", "continuous"}
            }},
            {"rotate", new Godot.Collections.Dictionary(){
                {"size", 1},
                {"action_type", "continuous"}
            }},
            {"strafe", new Godot.Collections.Dictionary(){
                {"size", 1},
                {"action_type", "continuous"}
            }}
        };
    }

    // this implements the get_info() method that returns a dictionary.
    public override Godot.Collections.Dictionary<string, Godot.Collections.Array> get_info()
    {
        int nb_visited = 0;
        foreach (var cell in heatmap)
        {
            if (cell > 0)
            {
                nb_visited++;
            }
        }
        // Percentage of visited cells, out of the 25 by 25 cells within the fail bounds.
        float coverage = nb_visited / 625f * 100f;

        float[] position = new float[3];
        ObserveVector3(position, 0, motion.GlobalTransform.origin);
        return new Godot.Collections.Dictionary<string, Godot.Collections.Array>(){
            {"coverage", new Godot.Collections.Array{coverage}},
            {"_pos", new Godot.Collections.Array(position)}
        };
    }

}
