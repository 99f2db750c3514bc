/*
 * Checks the start: the agent type and count, where agents spawn, and that a missing map prints an
 * error. It also checks the viewer keys that switch the followed agent, kill it, draw its rays and
 * free the camera.
 */
using System;
using System.Linq;
using Godot;
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData("countbased", typeof(ExplorationAgent), 4)]
    [InlineData("countbased-augmented", typeof(AugmentedExplorationAgent), 4)]
    [InlineData("smartnav", typeof(SmartNavAgent), 1)]
    public void Start_makes_the_agents_of_the_type_standing_on_the_spawns_in_turn(string type, Type agentType, int count)
    {
        SceneTree tree = null;
        // Errors collects what is printed to standard error while building and landing; none is
        // expected.
        var errors = World.Errors(() =>
        {
            tree = World.Build($"--agent_type={type}", "--nb_agents=4");
            tree.Step(60);
        });

        Assert.Equal("", errors);
        var agents = tree.Agents();
        // smartnav is expected to make one agent even when four are asked for.
        Assert.Equal(count, agents.Count);
        // Spawns follow the map's pairs in turn, so the fourth agent reuses the first spawn.
        var spawns = new[] { (10, -10), (10, -60), (60, -100), (10, -10) };
        for (int i = 0; i < count; i++)
        {
            Assert.IsType(agentType, agents[i]);
            Assert.True(agents[i].Motion().IsOnFloor());
            Assert.Equal(0, agents[i].Position().y, 2);
            Assert.Equal(spawns[i], ((int)agents[i].Position().x, (int)agents[i].Position().z));
        }
    }

    [Fact]
    public void A_missing_map_stops_the_loader()
    {
        var errors = World.Errors(() => Start.Build("--map_name=nowhere", "--nb_agents=0"));

        Assert.Contains("map not found", errors);
    }

    [Fact]
    public void Viewer_switches_the_followed_agent_kills_it_draws_its_rays_and_frees_the_camera()
    {
        var tree = World.Build("--agent_type=countbased-augmented", "--nb_agents=3");
        tree.Step(60);
        var agents = tree.Agents();
        var camera = tree.Root.GetNode<Spatial>("Spatial/Camera");
        var lines = tree.Root.GetNode<DebugDraw>("DebugDraw").Lines;

        // From agent 0, focus prev wraps round to the last agent and focus next comes back to
        // agent 0. Keys stay pressed until released with false.
        World.Press("ui_focus_prev");
        tree.Step();
        Assert.True((camera.Translation - agents[2].Position()).Length() < 7);
        World.Press("ui_focus_prev", false);
        World.Press("ui_focus_next");
        World.Press("debug_raycasts");
        tree.Step();
        Assert.True((camera.Translation - agents[0].Position()).Length() < 7);
        // DebugDraw clears its lines each physics frame, so these 64 lines are one frame's rays,
        // all starting at agent 0.
        Assert.Equal(64, lines.Count);
        Assert.All(lines, line => Assert.Equal(agents[0].Motion().Translation, line.from));

        // kill_agent ends only the followed agent's episode.
        World.Press("kill_agent");
        tree.Step();
        Assert.True(agents[0].get_done());
        Assert.False(agents[1].get_done());
        agents[0].set_done_false();
        tree.Step();
        Assert.False(agents[0].get_done());

        // With the free camera on, moving the agent leaves the camera where it was.
        World.Press("free_cam");
        var cameraAt = camera.Translation;
        agents[0].Place(50, 0.001f, -50);
        tree.Step();
        Assert.Equal(cameraAt, camera.Translation);
    }
}
