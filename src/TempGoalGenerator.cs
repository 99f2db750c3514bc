/*
 * Produces random goal nodes and spawn points at height 2: goals are instanced from goalPrefab,
 * placed with x and z in [-10, 10] and added as children, while spawns are points with x and z in
 * [-20, 20].
 */
using Godot;

public class TempGoalGenerator : Node
{
    private RandomNumberGenerator rng;

    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        rng = new RandomNumberGenerator();
    }

    [Export]
    public PackedScene goalPrefab;

    public Spatial GetNextGoal()
    {
        // The generator is also created here in case GetNextGoal runs before _Ready.
        if (rng == null)
        {
            rng = new RandomNumberGenerator();
        }

        Vector3 nextGoalPos = new Vector3(rng.RandfRange(-10, 10), 2, rng.RandfRange(-10, 10));
        Spatial goal = (Spatial)goalPrefab.Instance();
        goal.Translation = nextGoalPos;
        AddChild(goal);
        return goal;
    }

    public Vector3 GetNextSpawn()
    {
        return new Vector3(rng.RandfRange(-20, 20), 2, rng.RandfRange(-20, 20));
    }

    public RandomNumberGenerator GetRandom()
    {
        return rng;
    }
}
