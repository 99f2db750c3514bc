/*
 * Drives one reinforcement learning agent for goal navigation. Each frame it measures the distance
 * to the goal, adds shaped reward and decides when the episode ends. It also answers the caller's
 * requests for observations, reward, actions and info. Actions are passed to the parent
 * SmartNavMotion, which moves the body. Observations combine the raycast grid, goal and motion
 * vectors, the last action and the nearest jump pad. An episode runs from reset, which takes the
 * next spawn and goal pair from MapLoader, until success or failure sets the done flag;
 * set_done_false then starts the next episode.
 */
using Godot;
using System;
using TordaVik.MapGenerator;
using System.Linq;
using Godot.Collections;
using Array = System.Array;

public class SmartNavAgent : GodotAgent
{
    [Export]
    private float winReward = 1f;

    [Export]
    private float loseReward = -1f;

    [Export]
    private float timeStepReward = -0.0005f;

    [Export]
    private float rewardGettingClosertoGoal = 1f;

    [Export]
    private float goalWinThreshold = 1f;

    [Export]
    private int maxStepsNotProgressing = 500;

    [Export]
    private float playGroundSize = 40;

    [Export]
    public float maxVelocity = 50;

    [Export]
    public float maxAcceleration = 500;

    [Export]
    private Spatial goal;

    /// <summary>
    /// Best distance reached this episode; Inf means no frame has been measured since reset.
    /// </summary>
    private float closestDistanceToGoal = Mathf.Inf;
    /// <summary>
    /// 1 after a success, 0 after a failure, -1 when there is nothing to report; get_info sets it
    /// back to -1 after reporting it.
    /// </summary>
    private float success_fail = -1.0f;
    private float[] previousAction;
    private Vector3 previousVelocity;
    private Vector3 acceleration;
    private float distanceToGoal = Mathf.Inf;
    private int nbStepsNotProgressing = 0;
    public int agentId;

    private bool hasDied = false;
    private bool _done = false;
    private int _stepCount;
    private float cur_reward = 0f;
    private int cur_spawn_goal_index;

    public SmartNavMotion motion;
    private SquareDiamondRaycastCollector ray_collector;
    private MapLoader mapLoader;
    private Node DebugDraw;
    private Godot.Collections.Array jumpPads;

    public override void _Ready()
    {
        motion = GetParent<SmartNavMotion>();
        ray_collector = GetNode<SquareDiamondRaycastCollector>("../RaycastCollector");
        mapLoader = GetNode<MapLoader>("/root/Spatial/MapLoader");
        DebugDraw = GetNode("/root/DebugDraw");
        jumpPads = GetTree().GetNodesInGroup("jumppad");
        reset();
    }

    public override void _Process(float delta)
    {
        // Once the episode is done, no measuring or reward happens until set_done_false resets it.
        if (_done) return;

        distanceToGoal = (motion.GlobalTransform.origin - goal.GlobalTransform.origin).Length();
        // A frame that does not beat the best distance, a tie included, counts as no progress. The
        // counter is only cleared by reset, so it counts every such frame in the episode, not a
        // consecutive run.
        if (distanceToGoal >= closestDistanceToGoal)
        {
            nbStepsNotProgressing += 1;
        }

        // Acceleration is the finite difference of velocity over the frame time: for example, a
        // change of 0.5 over 0.016 s gives about 31.
        acceleration = motion.CharacterVelocity - previousVelocity;
        acceleration = acceleration / delta;
        previousVelocity = motion.CharacterVelocity;

        accumulateReward();

        if (check_success() || check_fail())
        {
            _done = true;
            // Success is tested first, so a frame that both reaches the goal and fails records 1.
            success_fail = check_success() ? 1.0f : 0.0f;
        }
    }

    private bool check_success()
    {
        return distanceToGoal < goalWinThreshold;
    }

    private bool check_fail()
    {
        // Running out of progress steps ends the episode without adding loseReward; falling or
        // dying adds it.
        return motion.GlobalTransform.origin.y < -10f || hasDied || (nbStepsNotProgressing > maxStepsNotProgressing);
    }

    private void accumulateReward() {
        cur_reward += timeStepReward;
        float proximityReward = 0;

        if (distanceToGoal < closestDistanceToGoal)
        {
            if (closestDistanceToGoal < Mathf.Inf)
            {
                // Only improvement over the best distance pays, and it is scaled by playground
                // size. For example, a best of 10 and a new distance of 9.6 give 1 * 0.4 / 40 =
                // 0.01. The first measured frame after reset only records the distance.
                float reward = rewardGettingClosertoGoal * Mathf.Max(closestDistanceToGoal - distanceToGoal, 0);
                reward /= playGroundSize;
                proximityReward += reward;
            }
            
            closestDistanceToGoal = distanceToGoal;
        }

        cur_reward += proximityReward;

        // The win bonus lands in the same frame that _Process marks the episode done.
        if (distanceToGoal < goalWinThreshold)
        {
            cur_reward += winReward;
        }
        
        // These are the same tests as check_fail without the progress limit.
        if (motion.GlobalTransform.origin.y < -10f || hasDied)
        {
            cur_reward += loseReward;
        }
    }

    private void reset()
    {
        _stepCount = 0;
        previousAction = new float[4];
        previousVelocity = Vector3.Zero;
        acceleration = Vector3.Zero;

        nbStepsNotProgressing = 0;
        distanceToGoal = Mathf.Inf;
        closestDistanceToGoal = Mathf.Inf;

        cur_reward = 0f;
        // Each pair is [spawn, goal offset], in that order.
        var spawns_goals = mapLoader.GetNextSpawnGoalPair();
        var spawn = spawns_goals[0];
        var goalOffset = spawns_goals[1];

        // The previous goal is freed. The new goal's offset is added to the prefab's own
        // translation, so any offset the prefab already has is kept.
        goal?.QueueFree();
        goal = mapLoader.GetGoalPrefab().Instance<Spatial>();
        goal.Translation += goalOffset;
        mapLoader.AddChild(goal);

        hasDied = false;
        motion.Reset();
        // The body is placed one unit above the spawn point, with a random yaw anywhere in a full
        // turn.
        motion.Translation = spawn + Vector3.Up;
        motion.Rotation = Vector3.Up * mapLoader.Rng.RandfRange(0f, Mathf.Tau);
    }

    public void killAgent() {
        hasDied = true;
    }

    public override void set_heuristic(string heuristic)
    {
        // "model" switches the motion to actions given through set_action; any other value leaves
        // human input active.
        if (heuristic == "model")
        {
            motion.DisablePlayerInput();
        }
    }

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

    public int GetObsSize()
    {
        if (ray_collector == null)
        {
            ray_collector = GetNode<SquareDiamondRaycastCollector>("../RaycastCollector");
        }

        int rayInputs = ray_collector.GetRayCount();
        int previousActionLength = previousAction.Length;
        
        // This counts the layout get_obs writes: rays, goal distance, three 3-vectors, the
        // previous action, two motion flags, the progress fraction, then jump pad distance and
        // direction. With the default 8x8 grid and 3 channels this gives 192 + 1 + 9 + 4 + 2 + 1 +
        // 3 + 1 = 213.
        int inputLength = rayInputs + 1 + 9 + previousActionLength + 2 + 1 + 3 + 1;
        return inputLength;
    }

    public override Dictionary get_obs_space()
    {
        return new Dictionary
        {
            { 
                "raycast_obs", new Dictionary 
                {
                    { "size", new [] { 3, 8, 8 } }, 
                    { "space", "box" },
                }
            },
            {
                "vector_obs", new Dictionary 
                {
                    { "size", new [] { 3 * 7} }, 
                    { "space", "box" },
                }
            },
        };
    }

    public int ObserveVector3(float[] observation, int offset, Vector3 vector)
    {
        observation[offset + 0] = vector.x;
        observation[offset + 1] = vector.y;
        observation[offset + 2] = vector.z;
        return 3;
    }
    
    public override Godot.Collections.Dictionary<string, Godot.Collections.Array> get_obs()
    {
        float[] data = new float[GetObsSize()];

        int offset = 0;

        offset += ray_collector.CollectRayCasts(data, 0);

        // XformInv puts the goal in the agent's own frame, so its direction is relative to where
        // the agent faces.
        Vector3 goalDirLocal = motion.Transform.XformInv(goal.GlobalTransform.origin);
        data[offset++] = goalDirLocal.Length() / playGroundSize;
        offset += ObserveVector3(data, offset, goalDirLocal.Normalized());
        offset += ObserveVector3(data, offset, motion.CharacterVelocity / this.maxVelocity);
        offset += ObserveVector3(data, offset, acceleration / this.maxAcceleration);
        
        Array.Copy(previousAction, 0, data, offset, previousAction.Length);
        offset += previousAction.Length;

        // CollectObservations returns the new offset rather than a count, hence assignment instead
        // of +=.
        offset = motion.CollectObservations(data, offset);
        
        data[offset++] = (float)nbStepsNotProgressing / this.maxStepsNotProgressing;

        Vector3 closestJumpPadDir = new Vector3(0, 0, 0);
        float closestJumpPadDist = Mathf.Inf;
        // Every node in the "jumppad" group must be a JumpPad, or the cast throws. With no pads,
        // the distance stays infinite and the direction stays zero.
        foreach (JumpPad jumpPad in this.jumpPads)
        {
            Vector3 dirLocal = motion.Transform.XformInv(jumpPad.GlobalTransform.origin);
            float dist = dirLocal.Length();
            if (dist < closestJumpPadDist)
            {
                closestJumpPadDir = dirLocal.Normalized();
                closestJumpPadDist = dist;
            }
        }
        
        data[offset++] = closestJumpPadDist / this.playGroundSize;
        offset += ObserveVector3(data, offset, closestJumpPadDir.Normalized());

        // This check keeps get_obs and GetObsSize in step; changing one without the other throws
        // here.
        if (offset != data.Length)
        {
            throw new ApplicationException(string.Format("expected {0} but got {1}", data.Length, offset));
        }

        Godot.Collections.Dictionary<string, Godot.Collections.Array> dict = new Godot.Collections.Dictionary<string, Godot.Collections.Array>();
        dict.Add("obs", new Godot.Collections.Array(data));
        return dict;
    }

    public override float get_reward()
    {
        // This is the sum over all frames since the last zero_reward, not a single frame's reward.
        return cur_reward;
    }

    public override void zero_reward()
    {
        cur_reward = 0f;
    }

    public override Dictionary get_action_space()
    {
        var action_space = new Dictionary { {"jump", new Dictionary { {"size", 1}, { "action_type", "continuous"} }},
                                            {"forward", new Dictionary { {"size", 1}, { "action_type", "continuous"} }},
                                            {"rotate", new Dictionary { {"size", 1}, { "action_type", "continuous"} }},
                                            {"strafe", new Dictionary { {"size", 1}, { "action_type", "continuous"} }},  };
        return action_space;
    }

    public override void set_action(Dictionary<string, float> action)
    {
        // The index order jump, forward, rotate, strafe matches how MoveAgent reads the array. A
        // copy is kept so the next observation can report it.
        float[] actionAsFloat = new float[4];
        actionAsFloat[0] = action["jump"];
        actionAsFloat[1] = action["forward"];
        actionAsFloat[2] = action["rotate"];
        actionAsFloat[3] = action["strafe"];
        
        motion.SetModelAction(actionAsFloat);
        Array.Copy(actionAsFloat, previousAction, actionAsFloat.Length);
    }

    public override Dictionary<string, Godot.Collections.Array> get_info()
    {
        Godot.Collections.Dictionary<string, Godot.Collections.Array> dict = new Dictionary<string, Godot.Collections.Array>();

        // The outcome is sent only while done, then cleared so a later call does not repeat it.
        if (_done)
        {
            dict.Add("success_fail", new Godot.Collections.Array(new float[] { success_fail }));
            dict.Add("spawn_goal_index", new Godot.Collections.Array(new float[] { cur_spawn_goal_index }));
            success_fail = -1f;
        }

        float[] goalPos = new float[3];
        ObserveVector3(goalPos, 0, goal.GlobalTransform.origin); 
        dict.Add("_goal", new Godot.Collections.Array(goalPos));
        
        float[] playerPos = new float[3];
        ObserveVector3(playerPos, 0, motion.GlobalTransform.origin); 
        dict.Add("_pos", new Godot.Collections.Array(playerPos));
        
        return dict;
    }
}
