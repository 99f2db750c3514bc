using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

// The engine stand-in keeps static state (input, resources, the main loop): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds the tree with the start's own method, on the sample map, and steps it as the start does.
static class World
{
    static World()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", Path.Combine(AppContext.BaseDirectory, "maps"));
    }

    public static SceneTree Build(params string[] args) => Start.Build(args.Prepend("--map_name=demo").ToArray());

    public static void Step(this SceneTree tree, int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            tree.Iteration(Start.FrameTime);
            tree.Idle(Start.FrameTime);
        }
    }

    public static List<GodotAgent> Agents(this SceneTree tree) => tree.GetNodesInGroup("AGENT").Cast<GodotAgent>().ToList();

    public static SmartNavMotion Motion(this GodotAgent agent) => agent.GetParent<SmartNavMotion>();

    public static void Press(string action, bool pressed = true) =>
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

    // Puts the character's feet at the position, turned by yaw from facing -z (-pi/2 faces +x).
    public static void Place(this GodotAgent agent, float x, float y, float z, float yaw = 0)
    {
        agent.Motion().Translation = new Vector3(x, y, z);
        agent.Motion().Rotation = new Vector3(0, yaw, 0);
    }

    public static float[] Obs(this GodotAgent agent) => agent.get_obs()["obs"].Cast<float>().ToArray();

    public static Vector3 Position(this GodotAgent agent) => agent.Motion().GlobalTransform.origin;

    public static float Info(this GodotAgent agent, string key, int index = 0) => (float)agent.get_info()[key][index];

    // What the engine prints as errors while the action runs.
    public static string Errors(Action action)
    {
        var errors = new StringWriter();
        Console.SetError(errors);
        try { action(); }
        finally { Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true }); }
        return errors.ToString();
    }
}
