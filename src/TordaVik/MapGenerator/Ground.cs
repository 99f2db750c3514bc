/*
 * A mesh instance for map ground, built from a file of serialized mesh bytes, with static trimesh
 * collision on collision layer 31 alone. Assigning GroundProperties reloads that object's material
 * and applies it as the material override.
 */
using Godot;
using System.IO;

namespace TordaVik.MapGenerator
{
    public class Ground : MeshInstance
    {
        GroundProperties _groundProperties;
        public GroundProperties GroundProperties
        {
            get
            {
                return _groundProperties;
            }
            set
            {
                _groundProperties = value;
                UpdateMaterial();
            }
        }

        public void UpdateMaterial()
        {
            // Requires GroundProperties to be set; the material is reloaded on every call.
            _groundProperties.LoadMaterial();
            MaterialOverride = _groundProperties.Material;
        }

        public static Ground Load(string path)
        {
            var mesh = MeshSerializer.ReadMesh(System.IO.File.ReadAllBytes(path));
            var ground = new Ground() { Name = System.IO.Path.GetFileNameWithoutExtension(path), Mesh = mesh };
            ground.CreateTrimeshCollision();
            StaticBody staticBody = ground.GetChild<StaticBody>(0);
            // Layer and mask are cleared first so that only bit 31 is set, and the body detects no
            // layers itself.
            staticBody.CollisionLayer = 0;
            staticBody.CollisionMask = 0;
            staticBody.SetCollisionLayerBit(31, true);
            return ground;
        }
    }
}
