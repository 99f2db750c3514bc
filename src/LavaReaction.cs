/*
 * When the ground detector touches lava, it calls killAgent on the RLAgent two levels up, picking
 * the type from Sync's agent_type.
 */
using Godot;

public class LavaReaction : Node
{
    private string agent_type;
    public override void _Ready()
    {
        Node sync = GetNode("/root/Spatial/Sync");
        agent_type = (string)sync.Get("agent_type");
    }
    public void _on_GroundDetector_body_entered(Node body)
    {
        // The parent check lets a child collider of a lava node count as lava.
        if (body.IsInGroup("lava") || body.GetParent().IsInGroup("lava"))
        {
            if (agent_type == "countbased-augmented")
            {
                GetNode<AugmentedExplorationAgent>("../../RLAgent").killAgent();
            }
            else if (agent_type == "countbased")
            {
                GetNode<ExplorationAgent>("../../RLAgent").killAgent();
            }
            else
            {
                // Any other agent_type value goes here.
                GetNode<SmartNavAgent>("../../RLAgent").killAgent();
            }
        }
    }
}
