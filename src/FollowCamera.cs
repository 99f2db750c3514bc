using Godot;

/// <summary>
/// The viewer's camera: follows the character given to set_privot from behind and above, until
/// freecam turns the following off (and on again).
/// </summary>
public class FollowCamera : Camera
{
    // In the character's frame, so the camera stays behind it as it turns.
    [Export] private Vector3 offset = new Vector3(0, 3, 6);
    private Spatial privot;
    private bool following = true;

    public void set_privot(Spatial target)
    {
        privot = target;
    }

    public void freecam()
    {
        following = !following;
    }

    public override void _Process(float delta)
    {
        if (following && privot != null)
        {
            Transform = new Transform(privot.GlobalTransform.basis, privot.GlobalTransform.Xform(offset));
        }
    }
}
