/*
 * Loads the map named by the Sync node's map_name from the user data directory, adds the map scene
 * as a child, and then hands out its spawn and goal position pairs in turn. It also owns the
 * random generator that agents use for spawn rotations.
 */
using Godot;
using TordaVik.MapGenerator;
using System;

public class MapLoader : Spatial
{
    public RandomNumberGenerator Rng { get; private set; }

    [Export] 
    private PackedScene GoalPrefab;
    public PackedScene GetGoalPrefab() { return GoalPrefab; }
    private MapSerializer.SpawnGoalAndMap? map;

    private int nextSpawnGoal;

    public Vector3[] GetNextSpawnGoalPair()
    {
        if (map.HasValue)
        {
            var _map = map.Value;
            var nextPair = _map.SpawnsGoals[nextSpawnGoal];
            // The pairs are served round robin: with three pairs, calls return pairs 0, 1, 2, 0
            // and so on.
            nextSpawnGoal = (nextSpawnGoal + 1) % _map.SpawnsGoals.Count;
            return nextPair;
        }
        else
        {
            throw new ApplicationException("no map");
        }
    }

    public override void _Ready()
    {
        this.Rng = new RandomNumberGenerator();
        String map_name = (String) GetNode("/root/Spatial/Sync").Get("map_name");
        string mapPath = OS.GetUserDataDir() + "/" + map_name;
        this.map = MapSerializer.LoadSpawnGoalsAndMap(mapPath);
        if (!map.HasValue)
        {
            throw new ApplicationException("map not found " + mapPath);
        }
        if (map.HasValue)
        {
            AddChild(map.Value.Map);
        }
    }
}
