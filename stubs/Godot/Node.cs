// Stand-in for the Godot 3 engine's C# API (not the engine): the node tree, the SceneTree main loop,
// Timer and Input, with only the members that the project and its start call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class Node : Object
    {
        public string Name { get; set; } = "";
        internal readonly List<Node> Children = new List<Node>();
        readonly HashSet<string> groups = new HashSet<string>();
        Node parent;
        SceneTree tree;
        bool ready;

        public virtual void _Ready() { }
        public virtual void _Process(float delta) { }
        public virtual void _PhysicsProcess(float delta) { }
        public virtual void _Input(InputEvent @event) { }

        public SceneTree GetTree() => tree;
        public Node GetParent() => parent;
        public T GetParent<T>() where T : class => (T)(object)parent;
        public T GetChild<T>(int idx) where T : class => (T)(object)Children[idx];
        public void AddToGroup(string group) => groups.Add(group);
        public bool IsInGroup(string group) => groups.Contains(group);
        /// <summary>
        /// Outside a tree this stub drops the request, while Godot still frees the node at the end
        /// of the frame.
        /// </summary>
        public void QueueFree() => tree?.FreeQueue.Add(this);

        // Relative paths, and absolute ones from /root.
        public Node GetNode(string path)
        {
            var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Node node = this;
            if (path.StartsWith("/"))
            {
                node = names.FirstOrDefault() == "root" ? tree?.Root : null;
                names = names.Skip(1).ToArray();
            }
            foreach (var name in names)
            {
                node = name == ".." ? node?.parent : name == "." ? node : node?.Children.FirstOrDefault(c => c.Name == name);
            }
            if (node == null) Console.Error.WriteLine($"ERROR: Node not found: {path}");
            return node;
        }

        public T GetNode<T>(string path) where T : class => (T)(object)GetNode(path);

        // A child added to a node inside the tree enters with its subtree and is readied at once.
        public void AddChild(Node child)
        {
            // This stub does not check that the child is free of a parent, and a sibling with the
            // same name keeps it. Godot refuses a child that already has a parent and renames
            // duplicates to keep sibling names unique.
            child.parent = this;
            Children.Add(child);
            if (tree == null) return;
            child.Enter(tree);
            child.ReadyAll();
        }

        internal void Enter(SceneTree sceneTree)
        {
            tree = sceneTree;
            foreach (var child in Children.ToList()) child.Enter(sceneTree);
        }

        // Children first, in child order, then the node itself; each node once.
        void ReadyAll()
        {
            foreach (var child in Children.ToList()) child.ReadyAll();
            if (ready || tree == null) return;
            ready = true;
            SceneTree.Guard(_Ready);
        }

        internal void Free()
        {
            parent?.Children.Remove(this);
            parent = null;
            foreach (var node in Subtree()) node.tree = null;
        }

        internal IEnumerable<Node> Subtree() => new[] { this }.Concat(Children.ToList().SelectMany(c => c.Subtree()));
    }

    public class Viewport : Node { }

    public class MainLoop : Object { }

    public class SceneTree : MainLoop
    {
        public Viewport Root { get; } = new Viewport { Name = "root" };
        internal readonly List<Node> FreeQueue = new List<Node>();
        internal float PhysicsDelta;

        public SceneTree()
        {
            Engine.MainLoop = this;
            Input.Reset();
            Root.Enter(this);
        }

        public Collections.Array GetNodesInGroup(string group) => new Collections.Array(Root.Subtree().Where(n => n.IsInGroup(group)));

        // One physics frame: _PhysicsProcess in tree order, then the areas look under them.
        public void Iteration(float delta)
        {
            PhysicsDelta = delta;
            foreach (var node in Root.Subtree().ToList()) Guard(() => node._PhysicsProcess(delta));
            foreach (var area in Root.Subtree().OfType<Area>().ToList()) Guard(area.Detect);
            Input.PhysicsFrame++;
            FreeQueued();
        }

        // One idle frame: _Process in tree order (timers count down there).
        public void Idle(float delta)
        {
            foreach (var node in Root.Subtree().ToList()) Guard(() => node._Process(delta));
            FreeQueued();
        }

        void FreeQueued()
        {
            foreach (var node in FreeQueue) node.Free();
            FreeQueue.Clear();
        }

        // As in the engine, an exception in a callback is printed and the frame goes on.
        internal static void Guard(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Console.Error.WriteLine($"ERROR: {e.GetType().Name}: {e.Message}"); }
        }
    }

    public class Timer : Node
    {
        float waitTime = 1, timeLeft;
        bool running;

        public void Start(float timeSec = -1)
        {
            if (timeSec > 0) waitTime = timeSec;
            timeLeft = waitTime;
            running = true;
        }

        public void Stop() => running = false;

        public override void _Process(float delta)
        {
            if (!running || (timeLeft -= delta) > 0) return;
            timeLeft += waitTime;
            EmitSignal("timeout");
        }
    }

    public class InputEvent : Resource
    {
        public virtual bool IsActionPressed(string action) => false;
    }

    public class InputEventAction : InputEvent
    {
        public string Action { get; set; }
        public bool Pressed { get; set; }

        public override bool IsActionPressed(string action) => Pressed && Action == action;
    }

    public static class Input
    {
        // The physics frame in which each held action was pressed.
        static readonly Dictionary<string, long> pressedIn = new Dictionary<string, long>();
        internal static long PhysicsFrame;

        internal static void Reset() => pressedIn.Clear();

        public static void ParseInputEvent(InputEvent @event)
        {
            if (@event is InputEventAction action)
            {
                if (!action.Pressed) pressedIn.Remove(action.Action);
                else if (!pressedIn.ContainsKey(action.Action)) pressedIn[action.Action] = PhysicsFrame;
            }
            // Every node gets the event in tree order, root first, with no way to mark it handled.
            // Godot 3 calls _input from the last, deepest node back up and stops once one node
            // handles it.
            foreach (var node in ((SceneTree)Engine.GetMainLoop()).Root.Subtree().ToList()) SceneTree.Guard(() => node._Input(@event));
        }

        /// <summary>
        /// Compares with the physics frame count alone, even when called from _Process; outside
        /// physics, Godot 3 compares with the idle frame count.
        /// </summary>
        public static bool IsActionJustPressed(string action) => pressedIn.TryGetValue(action, out var frame) && frame == PhysicsFrame;

        public static float GetActionStrength(string action) => pressedIn.ContainsKey(action) ? 1 : 0;
    }
}
