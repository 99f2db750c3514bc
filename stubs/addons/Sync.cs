// Stand-in for the Sync node of the RL bridge add-on: only its five settings, read by name with Get.
// The start fills them from its --key=value arguments, as the add-on reads its command line.
using Godot;

public class Sync : Node
{
    public int nb_agents = 1;
    public string agent_type = "countbased";
    public string map_name = "demo";
    public int action_repeat = 1;
    public int episodic = 0;
}
