// The host's part, and no more: builds the tree that the project's scenes would hold, plays the
// viewer's keys from standard input and plays the trainer through the agents' methods, as the RL
// bridge does through its Sync node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

public static class Start
{
    /// <summary>
    /// One sixtieth of a second for both Iteration and Idle, so the default 600 frames cover ten
    /// simulated seconds.
    /// </summary>
    public const float FrameTime = 1f / 60;
    // Collision layer bits: 0 the default (jump pads), 29 blocks, 31 grounds.
    const uint Default = 1, Blocks = 1u << 29, Grounds = 1u << 31;
    static readonly string[] BlockNames = { "Grey_Wall_01", "Grey_Floor_01", "Wood_Crate_01" };

    /// <summary>
    /// The autoloads, then the main scene /root/Spatial, its Sync filled from --key=value arguments.
    /// </summary>
    public static SceneTree Build(params string[] args)
    {
        var tree = new SceneTree();
        tree.Root.AddChild(new DebugDraw { Name = "DebugDraw" });
        tree.Root.AddChild(new BuildingBlocksFactory
        {
            Name = "BuildingBlocksFactory",
            BuildingMeshs = BlockNames.Select(name => GD.Load<Mesh>($"res://Blocks/{name}.mesh")).ToArray()
        });
        // TakeOverPath enters each scene in the resource table before anything loads it, so a load
        // of that path gets this scene, which wraps a new agent in a full character.
        new PackedScene(() => Character(new ExplorationAgent())).TakeOverPath("res://Prefabs/ExplorationAgent.tscn");
        new PackedScene(() => Character(new AugmentedExplorationAgent())).TakeOverPath("res://Prefabs/AugmentedExplorationAgent.tscn");

        var sync = new Sync { Name = "Sync" };
        foreach (var (key, value) in Settings(args))
        {
            // Keys that name no public field of Sync are skipped by the null check; a value that
            // cannot convert to the field's type throws.
            var field = typeof(Sync).GetField(key);
            field?.SetValue(sync, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }
        var main = new Spatial { Name = "Spatial" };
        main.AddChild(sync);
        var mapLoader = new MapLoader { Name = "MapLoader" };
        mapLoader.Set("GoalPrefab", new PackedScene(() => new Spatial { Name = "Goal" }));
        main.AddChild(mapLoader);
        if (sync.agent_type != "countbased" && sync.agent_type != "countbased-augmented")
        {
            main.AddChild(Character(new SmartNavAgent()));
        }
        main.AddChild(new AgentGenerator { Name = "AgentGenerator" });
        main.AddChild(new FollowCamera { Name = "Camera" });
        tree.Root.AddChild(main);
        return tree;
    }

    // An agent scene: the character, its rays, its RLAgent, and a ground detector whose signals
    // reach the reactions.
    static SmartNavMotion Character(GodotAgent agent)
    {
        var motion = new SmartNavMotion { Name = "SmartNavMotion", CollisionMask = Grounds | Blocks | Default };
        motion.AddChild(new SquareDiamondRaycastCollector { Name = "RaycastCollector" });
        agent.Name = "RLAgent";
        agent.AddToGroup("AGENT");
        motion.AddChild(agent);
        // Without the Blocks bit, the detector reports only grounds and jump pads.
        var detector = new Area { Name = "GroundDetector", CollisionMask = Grounds | Default };
        motion.AddChild(detector);
        var water = new WaterReaction { Name = "WaterReaction" };
        foreach (var reaction in new Node[] { new LavaReaction { Name = "LavaReaction" }, water, new JumpPadReaction { Name = "JumpPadReaction" } })
        {
            detector.AddChild(reaction);
            detector.Connect("body_entered", reaction, "_on_GroundDetector_body_entered");
        }
        detector.Connect("body_exited", water, nameof(WaterReaction._on_GroundDetector_body_exited));
        return motion;
    }

    /// <summary>
    /// Only arguments that start with "--" and hold '=' count. Each is split at its first '=', so
    /// "--a=b=c" gives key a and value "b=c"; a repeated key makes ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Settings(string[] args) => args
        .Where(arg => arg.StartsWith("--") && arg.Contains('='))
        .Select(arg => arg.Substring(2).Split('=', 2))
        .ToDictionary(pair => pair[0], pair => pair[1]);

    public static void Main(string[] args)
    {
        var settings = Settings(args);
        var tree = Build(args);
        var sync = tree.Root.GetNode<Sync>("Spatial/Sync");
        int frames = int.Parse(settings.GetValueOrDefault("frames", "600"));
        bool model = settings.GetValueOrDefault("heuristic") == "model";
        var agents = tree.GetNodesInGroup("AGENT").Cast<GodotAgent>().ToList();
        var random = new Random();
        if (model)
        {
            agents.ForEach(agent => agent.set_heuristic("model"));
            if (agents.Count > 0)
            {
                Console.WriteLine($"obs space {Show(agents[0].get_obs_space())}");
                Console.WriteLine($"action space {Show(agents[0].get_action_space())}");
            }
        }

        // Each input line "ACTION [FRAMES]" holds that action for FRAMES frames; "wait N" holds none.
        var lines = new Queue<string>(Console.IsInputRedirected ? Console.In.ReadToEnd().Split('\n') : new string[0]);
        string held = null;
        int left = 0;
        for (int frame = 1; frame <= frames; frame++)
        {
            // Lines are read only when the current one has run out; the held action is released
            // before each new line, and blank lines are skipped. A count of 0, as in "jump 0",
            // leaves left at 0, so that action is pressed and released again before any frame
            // runs.
            while (left == 0 && lines.Count > 0)
            {
                Hold(ref held, null);
                var words = lines.Dequeue().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 0) continue;
                // One word holds the action for one frame; "jump 3" holds it for this frame and
                // the next two.
                left = words.Length > 1 ? int.Parse(words[1]) : 1;
                if (words[0] != "wait") Hold(ref held, words[0]);
            }
            // Once the input runs out, the last action is released.
            if (left == 0) Hold(ref held, null);
            // Random actions go out on the first frame of each action_repeat block: with
            // action_repeat 8, on frames 1, 9, 17 and so on.
            if (model && (frame - 1) % sync.action_repeat == 0)
            {
                foreach (var agent in agents)
                {
                    var action = new Godot.Collections.Dictionary<string, float>();
                    foreach (string key in agent.get_action_space().Keys) action[key] = (float)(random.NextDouble() * 2 - 1);
                    agent.set_action(action);
                }
            }

            tree.Iteration(FrameTime);
            tree.Idle(FrameTime);
            if (left > 0) left--;

            // Reports come on the last frame of each block, frames 8, 16 and so on for
            // action_repeat 8, so each one follows a full block of actions.
            if (frame % sync.action_repeat != 0) continue;
            for (int i = 0; i < agents.Count; i++)
            {
                // The reward is read and then zeroed, so each printed reward is what the agent
                // gathered since its last report; done is cleared only after it has been read.
                float reward = agents[i].get_reward();
                agents[i].zero_reward();
                bool done = agents[i].get_done();
                string info = Show(agents[i].get_info());
                string obs = Show(agents[i].get_obs()["obs"]);
                if (done) agents[i].set_done_false();
                Console.WriteLine($"frame {frame} agent {i} reward {Show(reward)} done {done} info {info} obs {obs}");
            }
        }
    }

    /// <summary>
    /// The previous action is released before the new one is pressed, so at most one action is
    /// held; passing null only releases.
    /// </summary>
    static void Hold(ref string held, string action)
    {
        if (held != null) Input.ParseInputEvent(new InputEventAction { Action = held, Pressed = false });
        held = action;
        if (action != null) Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true });
    }

    /// <summary>
    /// Strings come first because a string is also IEnumerable, and dictionaries come before plain
    /// enumerables for the same reason. Floats keep up to four decimals, so 0.123456 prints as
    /// 0.1235.
    /// </summary>
    static string Show(object value) => value switch
    {
        string text => text,
        float number => number.ToString("0.####", CultureInfo.InvariantCulture),
        IDictionary dictionary => "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(key => $"{key}: {Show(dictionary[key])}")) + "}",
        IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };
}
