// Stand-in for the Unity engine's physics queries: rays and lines against the live box colliders,
// taken as axis-aligned boxes, on the layers of the mask.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    /// <summary>
    /// Only point and distance are kept, unlike Unity's RaycastHit, which also reports the
    /// collider, the normal and more.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public abstract class Collider : Component
    {
        /// <summary>The distance along a unit direction at which the ray enters this collider from outside.</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out float distance);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            // The box is built axis-aligned from the moved center and the scaled size, so the
            // transform's rotation is ignored, unlike Unity, whose box colliders turn with their
            // transform.
            var box = new Bounds(toWorld.MultiplyPoint(center), Vector3.Scale(size, toWorld.lossyScale));
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (box.min[axis] - origin[axis]) / direction[axis], t2 = (box.max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }

            distance = near;
            return near >= 0f && near <= far;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            bool found = false;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || !collider.Intersect(origin, unit, out float distance) || distance > maxDistance)
                {
                    continue;
                }

                if (!found || distance < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { point = origin + unit * distance, distance = distance };
                    found = true;
                }
            }

            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask);
    }
}
