// Stand-in for the debug-draw add-on's autoload (a renderer): it draws nothing and keeps the lines
// asked for in this physics frame.
using System.Collections.Generic;
using Godot;

public class DebugDraw : Node
{
    public readonly List<(Vector3 from, Vector3 to, Color color)> Lines = new List<(Vector3, Vector3, Color)>();

    public override void _PhysicsProcess(float delta) => Lines.Clear();

    public void draw_line_3d(Vector3 from, Vector3 to, Color color) => Lines.Add((from, to, color));
}
