/*
 * A static body that carries the properties SmartNavMotion.JumpPadJump reads its launch height
 * from.
 */
using Godot;
using Game.LevelBuilder;

namespace TordaVik.MapGenerator
{
    public class JumpPad : StaticBody
    {
        public JumpPadProperties jumpPadProperties;
    }
}
