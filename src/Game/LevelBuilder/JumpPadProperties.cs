namespace Game.LevelBuilder
{
    /// <summary>
    /// Settings of a jump pad. SmartNavMotion.JumpPadJump adds its own offset to Height.
    /// </summary>
    public class JumpPadProperties
    {
        public float Height;
    }
}
