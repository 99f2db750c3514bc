using System;
using System.Collections.Generic;
using Godot;

// Base class for the learning agents driven by the Sync node.
public abstract class GodotAgent : Node
{
    /// <summary>
    /// The value "model" hands control to the trainer.
    /// </summary>
    public abstract void set_heuristic(string heuristic);

    // Tells whether the agent has finished its task.
    public abstract bool get_done();

    // Resets the done flag back to false.
    public abstract void set_done_false();

    // Describes the size and the type of each observation.
    public abstract Godot.Collections.Dictionary get_obs_space();

    // Returns the current observation vector.
    public abstract Godot.Collections.Dictionary<string, Godot.Collections.Array> get_obs();

    // Returns the reward gathered since it was last reset.
    public abstract float get_reward();

    // zero_reward just resets the reward counter to 0
    public abstract void zero_reward();

    // Describes the size and the type of each action.
    public abstract Godot.Collections.Dictionary get_action_space();

    // Applies the action chosen by the model.
    public abstract void set_action(Godot.Collections.Dictionary<string, float> action);

    // Returns additional information as a dictionary.
    public abstract Godot.Collections.Dictionary<string, Godot.Collections.Array> get_info();
}
