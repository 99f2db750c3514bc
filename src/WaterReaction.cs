using Godot;
using System;

/// <summary>
/// Starts a countdown when the agent's ground detector touches water and kills the agent if it
/// stays that long.
/// </summary>
public class WaterReaction : Node
{
    [Export]
    public float TimeBeforeDeath = 3;

    private Timer DeathTimer;
    private string agent_type;

    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        this.DeathTimer = new Timer();
        // The timer is created in code, so its timeout signal is connected here rather than in the
        // scene.
        DeathTimer.Connect("timeout", this, nameof(_on_timer_timeout));
        AddChild(DeathTimer);
        var sync = GetNode("/root/Spatial/Sync");
        // Read once at startup. The value decides which agent class receives the kill in
        // _on_timer_timeout.
        agent_type = (String)sync.Get("agent_type");
    }

    public void _on_GroundDetector_body_entered(Node body)
    {
        // Water can be marked on the body itself or on its parent node. Both cases start the
        // countdown.
        if (body.IsInGroup("water") || body.GetParent().IsInGroup("water"))
        {
            DeathTimer.Start(TimeBeforeDeath);
        }
    }

    public void _on_GroundDetector_body_exited(Node body)
    {
        // Only leaving water stops the countdown: the land's exit may come after the water's entry.
        if (body.IsInGroup("water") || body.GetParent().IsInGroup("water"))
        {
            DeathTimer.Stop();
        }
    }

    public void _on_timer_timeout()
    {
        if (agent_type == "countbased-augmented")
        {
            GetNode<AugmentedExplorationAgent>("../../RLAgent").killAgent();
        } else if (agent_type == "countbased")
        {
            GetNode<ExplorationAgent>("../../RLAgent").killAgent();
        }
        else
        {
            GetNode<SmartNavAgent>("../../RLAgent").killAgent();
        }
    }
}
