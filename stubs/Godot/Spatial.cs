// Stand-in for the Godot 3 engine's C# API (not the engine): spatial nodes, meshes, materials and
// scenes. A PackedScene is made from a function that builds its node tree; scenes are not files here.
using System;
using System.Collections.Generic;
using N = System.Numerics;

namespace Godot
{
    public class Spatial : Node
    {
        public Transform Transform { get; set; } = Transform.Identity;

        public Vector3 Translation
        {
            get => Transform.origin;
            set => Transform = new Transform(Transform.basis, value);
        }

        public Vector3 Rotation
        {
            get => Transform.basis.GetEuler();
            set => Transform = new Transform(new Basis(new Quat(value).Q), Transform.origin);
        }

        // Through the Spatial ancestors: a Spatial under a plain Node stands on its own.
        public Transform GlobalTransform => GetParent() is Spatial parent ? parent.GlobalTransform * Transform : Transform;

        public void Rotate(Vector3 axis, float angle) =>
            Transform = new Transform(new Basis(N.Quaternion.CreateFromAxisAngle(axis.Numerics, angle)) * Transform.basis, Transform.origin);

        public World GetWorld() => new World { Tree = GetTree() };
    }

    public class Camera : Spatial { }

    public class World : Resource
    {
        internal SceneTree Tree;

        public PhysicsDirectSpaceState DirectSpaceState => new PhysicsDirectSpaceState { Tree = Tree };
    }

    public class GeometryInstance : Spatial
    {
        public Material MaterialOverride { get; set; }
    }

    public class MeshInstance : GeometryInstance
    {
        public Mesh Mesh { get; set; }

        // Adds a StaticBody child holding the mesh's triangles in a CollisionShape.
        public void CreateTrimeshCollision()
        {
            var body = new StaticBody();
            body.AddChild(new CollisionShape { Shape = Mesh.CreateTrimeshShape() });
            AddChild(body);
        }
    }

    public class Mesh : Resource
    {
        public enum PrimitiveType { Triangles = 4 }
        public enum ArrayType { Vertex = 0, Index = 8, Max = 9 }

        // Three vertices a triangle; a blank placeholder has none.
        internal readonly List<Vector3> Faces = new List<Vector3>();

        public ConcavePolygonShape CreateTrimeshShape() => new ConcavePolygonShape { Faces = Faces.ToArray() };
    }

    public class ArrayMesh : Mesh
    {
        public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays)
        {
            var vertices = (Vector3[])arrays[(int)ArrayType.Vertex];
            foreach (int index in (int[])arrays[(int)ArrayType.Index]) Faces.Add(vertices[index]);
        }
    }

    public class Material : Resource { }

    public class SpatialMaterial : Material { }

    public class PackedScene : Resource
    {
        readonly Func<Node> build;

        public PackedScene() { }

        public PackedScene(Func<Node> build) { this.build = build; }

        public Node Instance() => build?.Invoke();

        public T Instance<T>() where T : class => (T)(object)Instance();
    }
}
