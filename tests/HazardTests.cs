/*
 * Checks that lava and water end an episode, driving a model-controlled character with a fixed
 * action or placing it by hand on the demo map.
 */
using Godot;
using Xunit;

public class HazardTests
{
    [Theory]
    [InlineData("countbased")]
    [InlineData("countbased-augmented")]
    [InlineData("smartnav")]
    public void Walking_onto_lava_ends_the_episode(string type)
    {
        var tree = World.Build($"--agent_type={type}", "--nb_agents=1");
        tree.Step(60);
        var agent = tree.Agents()[0];
        agent.set_heuristic("model");
        // Facing +x from x 19 with full forward, the character is expected alive after 5 frames
        // and done on the 6th.
        agent.Place(19, 0.001f, -10, -Mathf.Pi / 2);
        agent.set_action(new Godot.Collections.Dictionary<string, float> { { "jump", 0 }, { "forward", 1 }, { "rotate", 0 }, { "strafe", 0 } });

        tree.Step(5);
        Assert.False(agent.get_done());
        tree.Step();
        Assert.True(agent.get_done());
    }

    [Fact]
    public void Water_kills_after_its_time_unless_left_before()
    {
        var tree = World.Build("--nb_agents=2");
        tree.Step(60);
        var (staying, leaving) = (tree.Agents()[0], tree.Agents()[1]);
        staying.set_heuristic("model");
        leaving.set_heuristic("model");
        // Both start in water. The one moved out at frame 170 stays alive, while the one that
        // stays dies between frames 170 and 190.
        staying.Place(25, 0.001f, -60);
        leaving.Place(25, 0.001f, -62);
        tree.Step();
        // The engine may report leaving the floor after entering the water.
        var floor = tree.Root.GetNode("Spatial/MapLoader/demo/floor").GetChild<StaticBody>(0);
        staying.Motion().GetNode("GroundDetector").EmitSignal("body_exited", floor);

        tree.Step(169);
        leaving.Place(15, 0.001f, -60);
        Assert.False(staying.get_done());
        tree.Step(20);
        Assert.True(staying.get_done());
        tree.Step(200);
        Assert.False(leaving.get_done());
    }
}
