// Stands in for the Unity engine's physics: box colliders with layers, the character controller, ray, capsule and box queries.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStandIn;

namespace UnityEngine;

/// <summary>
/// Imitates Unity physics with oriented boxes only: each query walks the enabled colliders that
/// PhysicsWorld returns and tests each one's Box() shape, so every collider type is judged as a
/// box.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

[Flags]
public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Bounds bounds { get { var b = Box(); return new Bounds(b.C, b.AabbHalf() * 2); } }
    internal virtual Obb Box() => new(transform.position, transform.rotation, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Obb Box()
    {
        var s = transform.lossyScale;
        return new(transform.TransformPoint(center), transform.rotation, Obb.Abs(Vector3.Scale(s, size)) * 0.5f);
    }
}

public class CharacterController : Collider
{
    public float height { get; set; } = 2f;
    public float radius { get; set; } = 0.5f;
    public Vector3 center { get; set; }
    public float stepOffset { get; set; } = 0.3f;

    float R { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z)); } }
    float H => Math.Max(height * Math.Abs(transform.lossyScale.y), 2 * R);
    /// <summary>
    /// Other colliders' queries and moves test this controller as an upright box with half extents
    /// R, H/2, R, unlike Unity, where a CharacterController collides as a capsule, so rays and
    /// overlaps can hit its corners.
    /// </summary>
    internal override Obb Box() => new(transform.TransformPoint(center), transform.rotation, new Vector3(R, H / 2, R));

    /// <summary>Moves in small steps against the colliders, sliding along blocked axes and climbing steps up to stepOffset.</summary>
    public CollisionFlags Move(Vector3 motion)
    {
        // This stub sends no OnControllerColliderHit message while moving, unlike Unity's Move,
        // which sends it for each collider the controller touches.
        var pos = transform.position;
        var flags = CollisionFlags.None;
        bool stuck = Blocked(pos);
        int steps = Math.Min(200, Math.Max(1, (int)Math.Ceiling(motion.magnitude / Math.Max(0.05f, R * 0.5f))));
        var step = motion / steps;
        for (int i = 0; i < steps; i++)
        {
            if (stuck || !Blocked(pos + step)) { pos += step; continue; }
            var flat = new Vector3(step.x, 0, step.z);
            if (flat.sqrMagnitude > 0)
            {
                if (!Blocked(pos + flat)) pos += flat;
                else if (!Blocked(pos + Vector3.up * stepOffset + flat)) pos += Vector3.up * stepOffset + flat;
                else
                {
                    flags |= CollisionFlags.Sides;
                    Vector3 sx = new(step.x, 0, 0), sz = new(0, 0, step.z);
                    if (step.x != 0 && step.z != 0 && !Blocked(pos + sx)) pos += sx;
                    else if (step.x != 0 && step.z != 0 && !Blocked(pos + sz)) pos += sz;
                    else pos += flat * Reach(pos, flat);
                }
            }
            if (step.y != 0)
            {
                var vertical = new Vector3(0, step.y, 0);
                if (!Blocked(pos + vertical)) pos += vertical;
                else { pos += vertical * Reach(pos, vertical); flags |= step.y < 0 ? CollisionFlags.Below : CollisionFlags.Above; }
            }
        }
        transform.position = pos;
        return flags;
    }

    /// <summary>The largest share of a blocked move that stays free (to within 1/64).</summary>
    float Reach(Vector3 pos, Vector3 move)
    {
        float lo = 0, hi = 1;
        for (int i = 0; i < 6; i++) { var mid = (lo + hi) / 2; if (Blocked(pos + move * mid)) hi = mid; else lo = mid; }
        return lo;
    }

    bool Blocked(Vector3 position)
    {
        var offset = position - transform.position;
        var c = transform.TransformPoint(center) + offset;
        var half = transform.rotation * Vector3.up * Math.Max(0, H / 2 - R);
        foreach (var other in PhysicsWorld.Colliders(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            if (other != this && !other.transform.IsChildOf(transform) && other.Box().SegmentDistance(c - half, c + half) < R - 0.001f) return true;
        return false;
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider.transform;
}

public static class Physics
{
    public const int AllLayers = -1, DefaultRaycastLayers = -5, IgnoreRaycastLayer = 4;

    /// <summary>Queries read the transforms live, so there is nothing to push.</summary>
    public static void SyncTransforms() { }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, q);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var dir = direction.normalized;
        var best = maxDistance;
        bool found = false;
        foreach (var c in PhysicsWorld.Colliders(layerMask, q))
            if (c.Box().Ray(origin, dir, out var t, out var n) && t <= best)
            {
                best = t; found = true;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
            }
        return found;
    }

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
        PhysicsWorld.Colliders(layerMask, q).Any(c => c.Box().SegmentDistance(start, end) <= radius);

    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
        Fill(PhysicsWorld.Colliders(layerMask, q).Where(c => c.Box().SegmentDistance(point0, point1) <= radius), results);
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var box = new Obb(center, orientation, halfExtents);
        return Fill(PhysicsWorld.Colliders(mask, q).Where(c => c.Box().Overlaps(box)), results);
    }

    static int Fill(IEnumerable<Collider> found, Collider[] results)
    {
        int n = 0;
        foreach (var c in found) { if (n == results.Length) break; results[n++] = c; }
        return n;
    }
}
