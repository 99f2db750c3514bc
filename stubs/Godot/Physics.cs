// Stand-in for the Godot 3 engine's C# API (not the engine): plain physics of triangles and boxes.
// Rays find the nearest shape; a kinematic body only falls onto the static surface under its feet,
// with no wall contacts; an area reports the static body under it.
using System;
using System.Linq;

namespace Godot
{
    public class CollisionObject : Spatial
    {
        public uint CollisionLayer { get; set; } = 1;
        public uint CollisionMask { get; set; } = 1;

        public void SetCollisionLayerBit(int bit, bool value) => CollisionLayer = value ? CollisionLayer | 1u << bit : CollisionLayer & ~(1u << bit);
        public void SetCollisionMaskBit(int bit, bool value) => CollisionMask = value ? CollisionMask | 1u << bit : CollisionMask & ~(1u << bit);
    }

    public class PhysicsBody : CollisionObject { }

    public class StaticBody : PhysicsBody { }

    public class KinematicBody : PhysicsBody
    {
        // The gap kept between the feet and the floor.
        const float SafeMargin = 0.001f;
        bool onFloor;

        public bool IsOnFloor() => onFloor;

        public Vector3 MoveAndSlideWithSnap(Vector3 linearVelocity, Vector3 snap, Vector3 upDirection, bool stopOnSlope = false,
            int maxSlides = 4, float floorMaxAngle = 0.785398f, bool infiniteInertia = true)
        {
            // Only the snap's length is used, cast straight down; upDirection, stopOnSlope,
            // maxSlides, floorMaxAngle and infiniteInertia are ignored here, where Godot uses them
            // all.
            var step = linearVelocity * GetTree().PhysicsDelta;
            var feet = GlobalTransform.origin + new Vector3(step.x, 0, step.z);
            var floor = step.y > 0 ? null : PhysicsDirectSpaceState.Cast(GetTree(), feet, feet + Vector3.Down * (snap.Length() - step.y),
                CollisionMask, co => co is StaticBody);
            onFloor = floor != null;
            Translation += new Vector3(step.x, onFloor ? floor.Value.position.y + SafeMargin - feet.y : step.y, step.z);
            // As the engine slides it along the floor, the velocity comes back without its fall.
            return onFloor ? new Vector3(linearVelocity.x, 0, linearVelocity.z) : linearVelocity;
        }
    }

    public class Area : CollisionObject
    {
        CollisionObject under;

        // After each physics frame: body_exited for the static body it left, body_entered for the new one.
        internal void Detect()
        {
            var origin = GlobalTransform.origin;
            // Only one static body is tracked, found by a ray one unit long through the area's
            // origin, and the area's own shapes are not used. Godot reports every overlapping
            // body.
            var now = PhysicsDirectSpaceState.Cast(GetTree(), origin + Vector3.Up * 0.5f, origin + Vector3.Down * 0.5f,
                CollisionMask, co => co is StaticBody)?.collider;
            if (now == under) return;
            var old = under;
            under = now;
            if (old != null) EmitSignal("body_exited", old);
            if (now != null) EmitSignal("body_entered", now);
        }
    }

    public class CollisionShape : Spatial
    {
        public Shape Shape { get; set; }
    }

    public abstract class Shape : Resource
    {
        // The fraction of the segment, in the shape's own space, at which it first meets the shape.
        internal abstract float? Intersect(Vector3 from, Vector3 to, out Vector3 normal);
    }

    public class ConcavePolygonShape : Shape
    {
        internal Vector3[] Faces = new Vector3[0];

        internal override float? Intersect(Vector3 from, Vector3 to, out Vector3 normal)
        {
            float? best = null;
            normal = Vector3.Zero;
            var dir = to - from;
            for (int i = 0; i + 2 < Faces.Length; i += 3)
            {
                Vector3 e1 = Faces[i + 1] - Faces[i], e2 = Faces[i + 2] - Faces[i], p = dir.Cross(e2), s = from - Faces[i], q = s.Cross(e1);
                float det = e1.Dot(p);
                if (MathF.Abs(det) < 1e-12f) continue;
                float u = s.Dot(p) / det, v = dir.Dot(q) / det, t = e2.Dot(q) / det;
                if (u < 0 || v < 0 || u + v > 1 || t < 0 || t > 1 || t >= best) continue;
                best = t;
                normal = e1.Cross(e2).Normalized();
                if (normal.Dot(dir) > 0) normal = -normal;
            }
            return best;
        }
    }

    public class BoxShape : Shape
    {
        public Vector3 Extents { get; set; } = new Vector3(1, 1, 1);

        internal override float? Intersect(Vector3 from, Vector3 to, out Vector3 normal)
        {
            float[] start = { from.x, from.y, from.z }, dir = { to.x - from.x, to.y - from.y, to.z - from.z }, half = { Extents.x, Extents.y, Extents.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.Zero;
            for (int k = 0; k < 3; k++)
            {
                if (MathF.Abs(dir[k]) < 1e-12f)
                {
                    if (MathF.Abs(start[k]) > half[k]) return null;
                    continue;
                }
                float t1 = (-half[k] - start[k]) / dir[k], t2 = (half[k] - start[k]) / dir[k];
                if (MathF.Min(t1, t2) > enter)
                {
                    enter = MathF.Min(t1, t2);
                    var axis = new float[3];
                    axis[k] = -MathF.Sign(dir[k]);
                    normal = new Vector3(axis[0], axis[1], axis[2]);
                }
                exit = MathF.Min(exit, MathF.Max(t1, t2));
            }
            return enter <= exit && enter >= 0 && enter <= 1 ? enter : (float?)null;
        }
    }

    public class PhysicsDirectSpaceState : Object
    {
        internal SceneTree Tree;

        // The nearest hit among the collision objects whose layer meets the mask: position, normal, collider.
        public Collections.Dictionary IntersectRay(Vector3 from, Vector3 to, Collections.Array exclude = null, uint collisionLayer = 0x7FFFFFFF,
            bool collideWithBodies = true, bool collideWithAreas = false)
        {
            var hit = Cast(Tree, from, to, collisionLayer,
                co => exclude?.Contains(co) != true && (co is PhysicsBody ? collideWithBodies : co is Area && collideWithAreas));
            // Godot's result also holds shape, rid, collider_id and metadata, while this one has
            // only three keys; on a miss it stays empty, as in Godot.
            var result = new Collections.Dictionary();
            if (hit is var (position, normal, collider))
            {
                result["position"] = position;
                result["normal"] = normal;
                result["collider"] = collider;
            }
            return result;
        }

        internal static (Vector3 position, Vector3 normal, CollisionObject collider)? Cast(SceneTree tree, Vector3 from, Vector3 to, uint mask,
            Func<CollisionObject, bool> accept)
        {
            (Vector3, Vector3, CollisionObject)? nearest = null;
            float best = float.PositiveInfinity;
            foreach (var body in tree.Root.Subtree().OfType<CollisionObject>().Where(co => (co.CollisionLayer & mask) != 0 && accept(co)))
            {
                foreach (var shape in body.Children.OfType<CollisionShape>().Where(cs => cs.Shape != null))
                {
                    var t = shape.GlobalTransform;
                    if (shape.Shape.Intersect(t.XformInv(from), t.XformInv(to), out var normal) is float f && f < best)
                    {
                        best = f;
                        nearest = (from + (to - from) * f, t.basis.Xform(normal).Normalized(), body);
                    }
                }
            }
            return nearest;
        }
    }
}
