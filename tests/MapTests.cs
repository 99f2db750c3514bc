/*
 * Checks the demo map the loader builds: ground types and their collision groups, the jump pad, a
 * placed block and the spawn-goal pairs served in turn. It also checks building blocks by name and
 * reading ground from a binary mesh file.
 */
using System.IO;
using System.Linq;
using Godot;
using TordaVik.MapGenerator;
using Xunit;

public class MapTests
{
    [Fact]
    public void Map_loads_grounds_jump_pads_blocks_and_spawn_goal_pairs_in_turn()
    {
        var tree = World.Build("--nb_agents=0");
        var mapLoader = tree.Root.GetNode<MapLoader>("Spatial/MapLoader");
        var map = mapLoader.GetNode("demo");

        // Plain floor has type Unknown, and only the hazard grounds put their StaticBody in a
        // group named after the type.
        Assert.Equal(GroundProperties.GroundType.Unknown, map.GetNode<Ground>("floor").GroundProperties.Type);
        Assert.Equal(GroundProperties.GroundType.lava, map.GetNode<Ground>("lava").GroundProperties.Type);
        Assert.True(map.GetNode<Ground>("lava").GetChild<StaticBody>(0).IsInGroup("lava"));
        Assert.True(map.GetNode<Ground>("water").GetChild<StaticBody>(0).IsInGroup("water"));
        Assert.False(map.GetNode<Ground>("floor").GetChild<StaticBody>(0).IsInGroup("lava"));
        var jumpPad = (JumpPad)tree.GetNodesInGroup("jumppad").Single();
        Assert.Equal(5, jumpPad.jumpPadProperties.Height);
        Assert.Equal(new Vector3(10, 0, -25), jumpPad.GlobalTransform.origin);
        // Child 4 of the map is a block placed at (60, 0, -30) and turned about 1.57 rad around y.
        var block = map.GetChild<MeshInstance>(4);
        Assert.Equal(new Vector3(60, 0, -30), block.Translation);
        Assert.Equal(1.57f, block.Rotation.y, 3);

        // Pairs come back in turn from a cycle of three, so the fourth equals the first.
        var pairs = Enumerable.Range(0, 4).Select(_ => mapLoader.GetNextSpawnGoalPair()).ToArray();
        Assert.Equal(new[] { new Vector3(10, 0, -10), new Vector3(100, 0, -100) }, pairs[0]);
        Assert.Equal(new[] { new Vector3(60, 0, -100), new Vector3(10, 0, -110) }, pairs[2]);
        Assert.Equal(pairs[0], pairs[3]);
        // A missing folder is expected to yield null rather than throw.
        Assert.Null(MapSerializer.LoadSpawnGoalsAndMap(Path.Combine(OS.GetUserDataDir(), "nowhere")));
    }

    [Fact]
    public void Blocks_are_built_by_name_on_layer_30_only()
    {
        var tree = World.Build("--nb_agents=0");
        var factory = tree.Root.GetNode<BuildingBlocksFactory>("BuildingBlocksFactory");

        var body = factory.GetMeshWithCollision("Wood_Crate_01").GetChild<StaticBody>(0);
        // Layer 30 is bit 29, since Godot counts layers from 1. A mask of 0 scans no layers.
        Assert.Equal(1u << 29, body.CollisionLayer);
        Assert.Equal(0u, body.CollisionMask);
        Assert.Null(factory.GetMeshWithCollision("Unknown_Block"));
    }

    [Fact]
    public void Mesh_files_are_read_into_ground_that_rays_hit()
    {
        var tree = World.Build("--nb_agents=0");
        var path = Path.Combine(Path.GetTempPath(), "ramp.bin");
        // Two unsigned counts matching the data that follows, then three vertices as nine floats
        // and one triangle as three indices.
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(3u);
            writer.Write(1u);
            foreach (var f in new float[] { 200, 0, 200, 210, 10, 200, 200, 0, 210 }) writer.Write(f);
            foreach (var i in new[] { 0, 1, 2 }) writer.Write(i);
        }
        var ground = Ground.Load(path);
        tree.Root.AddChild(ground);

        // The triangle rises as y = x - 200, so a ray cast down at x 205 hits at y 5. Mesh ground
        // sits on layer 32, bit 31.
        var hit = tree.Root.GetNode<Spatial>("Spatial").GetWorld().DirectSpaceState.IntersectRay(new Vector3(205, 20, 202), new Vector3(205, -20, 202), null, uint.MaxValue);
        Assert.Equal(5, ((Vector3)hit["position"]).y, 3);
        Assert.Equal(1u << 31, ground.GetChild<StaticBody>(0).CollisionLayer);
    }
}
