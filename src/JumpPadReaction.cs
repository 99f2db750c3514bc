/*
 * When the ground detector touches a body in the jumppad group, it finds the RLAgent two levels
 * up, typed by Sync's agent_type, and passes the pad to its motion's JumpPadJump.
 */
using Godot;

public class JumpPadReaction : Node
{
    private string agent_type;
    public override void _Ready()
    {
        Node sync = GetNode("/root/Spatial/Sync");
        // Read once at ready, so later changes on Sync are not seen.
        agent_type = (string)sync.Get("agent_type");
    }
    public void _on_GroundDetector_body_entered(Node body)
    {
        if (body.IsInGroup("jumppad"))
        {
            if (agent_type == "countbased-augmented")
            {
                GetNode<AugmentedExplorationAgent>("../../RLAgent").motion.JumpPadJump(body as TordaVik.MapGenerator.JumpPad);
            }
            else if (agent_type == "countbased")
            {
                GetNode<ExplorationAgent>("../../RLAgent").motion.JumpPadJump(body as TordaVik.MapGenerator.JumpPad);
            }
            else
            {
                // Any other agent_type value goes here.
                GetNode<SmartNavAgent>("../../RLAgent").motion.JumpPadJump(body as TordaVik.MapGenerator.JumpPad);
            }
        }
    }
}
