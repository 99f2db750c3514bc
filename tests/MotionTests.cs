/*
 * Checks how held keys and model actions move the character: walking, turning, strafing, jumping,
 * the action repeat, ray observations and jump pads. Each test lets the character land for sixty
 * frames, then presses or releases input actions between frames.
 */
using System.Linq;
using Godot;
using Xunit;

public class MotionTests
{
    static GodotAgent LandedAgent(SceneTree tree)
    {
        // Sixty frames let the spawned character land before it is moved.
        tree.Step(60);
        return tree.Agents()[0];
    }

    static float HighestOver(SceneTree tree, GodotAgent agent, int frames)
    {
        float highest = agent.Position().y;
        for (int i = 0; i < frames; i++)
        {
            tree.Step();
            highest = Mathf.Max(highest, agent.Position().y);
        }
        return highest;
    }

    static void Hold(SceneTree tree, string action, int frames)
    {
        World.Press(action);
        tree.Step(frames);
        World.Press(action, false);
    }

    [Fact]
    public void Held_keys_move_turn_strafe_and_jump_then_double_jump_once()
    {
        var tree = World.Build("--nb_agents=1");
        var agent = LandedAgent(tree);
        agent.Place(60, 0.001f, -60);

        // Thirty frames forward from (60, -60) cover 5.5 units toward -z with x unchanged. Thirty
        // frames of ccw turn about pi/2 to face -x, so right then points to -z, and thirty frames
        // of it add 3.3 units more.
        Hold(tree, "forward", 30);
        Assert.Equal(-65.5f, agent.Position().z, 1);
        Assert.Equal(60, agent.Position().x, 2);
        Hold(tree, "ccw", 30);
        Assert.Equal(Mathf.Pi / 2, agent.Motion().Rotation.y, 1);
        Hold(tree, "right", 30);
        Assert.Equal(-65.5f - 3.3f, agent.Position().z, 1);

        // A single jump peaks between 2 and 2.5. Two presses 10 frames apart peak between 4 and 5.
        // After 120 frames the character rests on the floor with no vertical speed.
        Hold(tree, "jump", 1);
        float single = HighestOver(tree, agent, 20);
        Hold(tree, "jump", 1);
        tree.Step(10);
        Hold(tree, "jump", 1);
        float highest = HighestOver(tree, agent, 120);
        Assert.InRange(single, 2, 2.5f);
        Assert.InRange(highest, 4, 5);
        Assert.True(agent.Motion().IsOnFloor());
        Assert.Equal(0, agent.Position().y, 2);
        Assert.Equal(0, agent.Motion().CharacterVelocity.y);
    }

    [Fact]
    public void A_jump_pressed_between_samples_of_the_keys_is_kept_for_the_next()
    {
        var tree = World.Build("--nb_agents=1", "--action_repeat=4");
        var agent = LandedAgent(tree);

        // The keys were sampled at frame 60; the press comes in frame 61.
        Hold(tree, "jump", 1);
        // With action repeat 4 the next sample is at frame 64, after the one-frame press was
        // released. The jump has to be kept until then for the peak to pass 2.
        Assert.True(HighestOver(tree, agent, 40) > 2);
    }

    [Fact]
    public void The_model_moves_the_character_and_sees_its_action_next()
    {
        var tree = World.Build("--nb_agents=1");
        var agent = LandedAgent(tree);
        agent.set_heuristic("model");
        agent.Place(60, 0.001f, -60);

        agent.set_action(new Godot.Collections.Dictionary<string, float> { { "jump", 0 }, { "forward", 1 }, { "rotate", 0 }, { "strafe", -1 } });
        // The held back key does not override the model: the character still goes forward (-z) and
        // strafes left (-x).
        Hold(tree, "back", 30);

        Assert.True(agent.Position().z < -64);
        Assert.True(agent.Position().x < 58);
        // The four action values sit at 192 + 11, in the order jump, forward, rotate, strafe.
        Assert.Equal(new float[] { 0, 1, 0, -1 }, agent.Obs().Skip(192 + 11).Take(4));
    }

    [Fact]
    public void Rays_see_lava_in_channel_1_and_the_floor_in_channel_0()
    {
        var tree = World.Build("--nb_agents=1");
        var agent = LandedAgent(tree);
        // Two up and facing +x toward the lava, channel 0 (rays 0 to 63) should see floor and
        // channel 1 (64 to 127) lava. Channel 2 stays all zero, some rays see nothing, and no ray
        // counts in both of the first two channels.
        agent.Place(17, 2, -10, -Mathf.Pi / 2);

        var rays = agent.Obs().Take(192).ToArray();
        Assert.Contains(rays.Take(64), value => value > 0);
        Assert.Contains(rays.Skip(64).Take(64), value => value > 0);
        Assert.All(rays.Skip(128), value => Assert.Equal(0, value));
        Assert.Contains(Enumerable.Range(0, 64), ray => rays[ray] == 0 && rays[ray + 64] == 0);
        Assert.All(Enumerable.Range(0, 64), ray => Assert.False(rays[ray] > 0 && rays[ray + 64] > 0));
    }

    [Fact]
    public void Jump_pads_launch_to_their_height_plus_the_offset()
    {
        var tree = World.Build("--nb_agents=1");
        var agent = LandedAgent(tree);
        // Walking forward from (10, -20) reaches the pad at (10, 0, -25), of height 5, and the
        // peak is expected between 14 and 15.2.
        agent.Place(10, 0.001f, -20);

        World.Press("forward");
        float highest = HighestOver(tree, agent, 120);
        World.Press("forward", false);

        Assert.InRange(highest, 14, 15.2f);
    }
}
