/*
 * Checks the rewards, episode ends, observations and info of agents built on the demo map by the
 * start's own method. Each test hands control to the "model" heuristic and steps frame by frame.
 * It then reads the results back through get_reward, get_done, get_obs and get_info.
 */
using System.Linq;
using Godot;
using Xunit;

public class AgentTests
{
    static GodotAgent Still(SceneTree tree)
    {
        var agent = tree.Agents()[0];
        agent.set_heuristic("model");
        return agent;
    }

    /// <summary>
    /// Zeroing first means the value read back covers only this one step.
    /// </summary>
    static float RewardOfStep(SceneTree tree, GodotAgent agent)
    {
        agent.zero_reward();
        tree.Step();
        return agent.get_reward();
    }

    [Fact]
    public void Exploration_pays_one_over_the_root_of_the_visits_when_not_episodic()
    {
        var tree = World.Build("--nb_agents=1", "--episodic=0");
        var agent = Still(tree);

        // Staying on the spawn cell, the n-th visit pays 1/sqrt(n): 1, then about 0.7071, then
        // about 0.5774.
        Assert.Equal(1, RewardOfStep(tree, agent), 4);
        Assert.Equal(1 / Mathf.Sqrt(2), RewardOfStep(tree, agent), 4);
        Assert.Equal(1 / Mathf.Sqrt(3), RewardOfStep(tree, agent), 4);
        // 192 ray values (three channels of 64, as the ray test reads them), then 21 more.
        Assert.Equal(192 + 21, agent.Obs().Length);
        Assert.Equal(100f / 625, agent.Info("coverage"), 4);
        // Index 2 of _pos is expected to match the z of the character's global position.
        Assert.Equal(agent.Position().z, agent.Info("_pos", 2));
        Assert.False(agent.get_done());
    }

    [Fact]
    public void Exploration_pays_one_per_new_cell_when_episodic()
    {
        var tree = World.Build("--nb_agents=1", "--episodic=1");
        var agent = Still(tree);

        // When episodic, the first visit of a cell pays 1 and a repeat pays 0. A second cell pays
        // 1 again and doubles the coverage from the 100/625 expected for one cell.
        Assert.Equal(1, RewardOfStep(tree, agent));
        Assert.Equal(0, RewardOfStep(tree, agent));
        agent.Place(10, 0.001f, -30);
        Assert.Equal(1, RewardOfStep(tree, agent));
        Assert.Equal(200f / 625, agent.Info("coverage"), 4);
    }

    [Theory]
    [InlineData(10, -20, -10)]
    [InlineData(130, 0, -10)]
    [InlineData(-10, 0, -10)]
    [InlineData(10, 0, -130)]
    [InlineData(10, 0, 10)]
    public void Exploration_ends_below_the_floor_or_outside_the_map(float x, float y, float z)
    {
        var tree = World.Build("--nb_agents=1");
        var agent = Still(tree);
        // One step on the spawn first shows the agent is not done there, so the end comes from the
        // move alone.
        tree.Step();
        Assert.False(agent.get_done());

        // Each case moves one coordinate away from the spawn at (10, -10): y to -20, below the
        // floor; x to 130 or -10; or z to -130 or 10.
        agent.Place(x, y, z);
        tree.Step();
        Assert.True(agent.get_done());
    }

    [Fact]
    public void Exploration_ends_when_killed_or_past_the_step_limit_until_the_next_episode()
    {
        var tree = World.Build("--nb_agents=2");
        var killed = Still(tree);
        var old = tree.Agents()[1];

        killed.Call("killAgent");
        // The step counter is written through Set to a value high enough that the next step is
        // expected to report done.
        old.Set("_stepCount", 75000);
        tree.Step();
        Assert.True(killed.get_done());
        Assert.True(old.get_done());

        // set_done_false starts the next episode for each agent. The killed agent is then expected
        // at x 60, away from its first spawn at x 10.
        killed.set_done_false();
        old.set_done_false();
        tree.Step();
        Assert.False(killed.get_done());
        Assert.False(old.get_done());
        Assert.Equal(60, killed.Position().x, 2);
    }

    [Theory]
    [InlineData(1, 1f)]
    [InlineData(0, 0.75f)]
    public void Augmented_observation_holds_the_heatmap(int episodic, float visitedCell)
    {
        var tree = World.Build("--agent_type=countbased-augmented", "--nb_agents=1", $"--episodic={episodic}");
        var agent = Still(tree);
        // After three steps on the spawn cell, only that cell holds a value, so the sum equals it:
        // 1 when episodic, 0.75 when not.
        tree.Step(3);

        var heatmap = agent.Obs().Skip(192 + 21).ToArray();
        // 1024 = 32 * 32 heatmap values follow the base observation.
        Assert.Equal(1024, heatmap.Length);
        // The spawn (10, -10) is cell (4, 4).
        Assert.Equal(visitedCell, heatmap[4 * 32 + 4]);
        Assert.Equal(visitedCell, heatmap.Sum());
    }

    [Fact]
    public void SmartNav_rewards_getting_closer_and_wins_at_the_goal_of_its_pair()
    {
        var tree = World.Build("--agent_type=smartnav");
        var agent = (SmartNavAgent)Still(tree);
        // Sixty frames let the character settle. Its goal is expected to be that of the first
        // spawn-goal pair, (100, 0, -100).
        tree.Step(60);
        var goal = new Vector3(100, 0.001f, -100);
        Assert.Equal(new[] { 100f, 0, -100 }, agent.get_info()["_goal"].Cast<float>());
        Assert.Equal(agent.GetObsSize(), agent.Obs().Length);

        var position = agent.Position();
        var closer = position + (goal - position).Normalized() * 4;
        // Moving 4 units straight toward the goal is expected to pay 4/40 - 0.0005 = 0.0995.
        agent.Place(closer.x, closer.y, closer.z);
        Assert.Equal(4f / 40 - 0.0005f, RewardOfStep(tree, agent), 3);
        agent.Place(goal.x, goal.y, goal.z);
        // Standing on the goal pays more than 1, ends the episode and sets success_fail to 1.
        Assert.True(RewardOfStep(tree, agent) > 1);
        Assert.True(agent.get_done());
        Assert.Equal(1, agent.Info("success_fail"));
    }

    [Fact]
    public void SmartNav_loses_when_killed_then_goes_on_to_the_next_pair()
    {
        var tree = World.Build("--agent_type=smartnav");
        var agent = (SmartNavAgent)Still(tree);
        tree.Step();

        // A kill costs more than 1 and leaves success_fail at 0. After set_done_false the agent
        // takes the next pair, whose goal is (60, 0, -60).
        agent.killAgent();
        Assert.True(RewardOfStep(tree, agent) < -1);
        Assert.True(agent.get_done());
        Assert.Equal(0, agent.Info("success_fail"));

        agent.set_done_false();
        tree.Step();
        Assert.False(agent.get_done());
        Assert.Equal(new[] { 60f, 0, -60 }, agent.get_info()["_goal"].Cast<float>());
    }

    [Fact]
    public void TempGoalGenerator_places_goals_and_spawns_in_their_squares()
    {
        var tree = World.Build("--nb_agents=0");
        // Goals are expected as children of the generator, 2 up and within 10 of the origin on x
        // and z. Spawns are expected within 20.
        var generator = new TempGoalGenerator { goalPrefab = tree.Root.GetNode<MapLoader>("Spatial/MapLoader").GetGoalPrefab() };
        tree.Root.GetNode("Spatial").AddChild(generator);

        var goal = generator.GetNextGoal();
        var spawn = generator.GetNextSpawn();
        Assert.Same(generator, goal.GetParent());
        Assert.Equal(2, goal.Translation.y);
        Assert.InRange(goal.Translation.x, -10, 10);
        Assert.InRange(goal.Translation.z, -10, 10);
        Assert.InRange(spawn.x, -20, 20);
        Assert.InRange(spawn.z, -20, 20);
    }
}
