using Godot;
using System;

namespace TordaVik.MapGenerator
{
    [Serializable]
    public class GroundProperties : IEquatable<GroundProperties>
    {
        public enum GroundType
        {
            lava,
            water,
            Unknown
        }

        GroundType _type;
        public GroundType Type
        {
            get
            {
                return _type;
            }
        }
        SpatialMaterial _material;
        public SpatialMaterial Material
        {
            get
            {
                return _material;
            }
        }

        public GroundProperties(GroundType type)
        {
            _type = type;
            LoadMaterial();
        }

        public void LoadMaterial()
        {
            _material = ResourceLoader.Load<SpatialMaterial>($"res://Materials/{_type}.tres");
        }

        public bool Equals(GroundProperties other)
        {
            // Equality ignores the material; two instances are equal when their types match.
            return this.Type == other.Type;
        }
    }
}
