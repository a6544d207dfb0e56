/*
 * Adjusts where a rider is placed on leaving a vehicle, as a Harmony postfix on the game's exit
 * search. Post has two branches. A zero result goes to HoldExit, which finds the rigidbody under
 * the vehicle, matches it to a plane entity and samples that plane's floor. Any other result for a
 * registered class is tested against the vehicle's own solid colliders with Hits and pushed
 * outward in fixed steps. Both branches read the rider's capsule from the character controller,
 * clamp it to defaults, and report through Say, which logs at most 30 lines in all.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Postfix on Entity.FindValidExitPosition. For vehicles of the registered
    /// classes, an exit point that ends inside a collider of that vehicle is
    /// moved horizontally away from the body until the rider's capsule is
    /// clear (at most 1.5 m), unless a wall lies in the way. When the game
    /// finds no exit at all and the vehicle is carried in the hold of a plane,
    /// the rider is put on a free spot of the hold floor behind or ahead of it.
    /// </summary>
    public static class MzExit
    {
        /// <summary>
        /// Set before patching, so Boot runs the patch at most once even when it throws.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Count of lines Say has logged. Once it reaches 30, further messages are dropped.
        /// </summary>
        private static int said;
        /// <summary>
        /// Layer mask for the free-spot capsule test in HoldExit. The wall cast in Post uses the
        /// same bits without 1 &lt;&lt; 21.
        /// </summary>
        private const int WorldMask = (1 << 30) | (1 << 23) | (1 << 21) | (1 << 19) | (1 << 16);
        /// <summary>
        /// Extra clearance added to the rider's radius when testing the exit point against the
        /// body.
        /// </summary>
        private const float Margin = 0.08f;
        /// <summary>
        /// Distance of each outward push. With MaxMove at 1.5 m this gives about 31 tested offsets
        /// (0, 0.05 … 1.5 m).
        /// </summary>
        private const float Step = 0.05f;
        private const float MaxMove = 1.5f;

        public static void Boot()
        {
            if (patched)
                return;
            patched = true;
            try
            {
                new Harmony("pellavio.exit.Core").Patch(
                    AccessTools.Method(typeof(Entity), "FindValidExitPosition"),
                    postfix: new HarmonyMethod(typeof(MzExit), "Post"));
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioExit] patch: " + e.Message);
            }
        }

        private static void Say(string m)
        {
            if (said < 30)
            {
                said++;
                Log.Out("[PellavioExit] " + m);
            }
        }

        public static void Post(Entity __instance, ref AttachedToEntitySlotExit __result)
        {
            // a zero position means the game found no exit: try the hold floor
            try
            {
                // The vehicle is read before the zero check because HoldExit needs it too.
                EntityVehicle ev = Traverse.Create(__instance)
                    .Field("AttachedToEntity").GetValue<Entity>() as EntityVehicle;
                if (__result.position == Vector3.zero)
                {
                    HoldExit(__instance, ev, ref __result);
                    return;
                }
                // Only registered vehicle classes get the outward push; for all others the game's
                // exit stands.
                if (ev == null || ev.EntityClass == null ||
                    !MzCoreReg.Classes.Contains(ev.EntityClass.entityClassName))
                    return;

                // Fallback capsule used when the controller cannot be read through reflection.
                float radius = 0.4f, height = 1.8f;
                try
                {
                    object cc = Traverse.Create(__instance)
                        .Field("m_characterController").GetValue();
                    if (cc != null)
                    {
                        Traverse t = Traverse.Create(cc);
                        radius = t.Method("GetRadius", new object[0]).GetValue<float>();
                        height = t.Method("GetHeight", new object[0]).GetValue<float>();
                    }
                }
                catch
                {
                    // defaults: radius 0.4 m, height 1.8 m
                }
                // Readings out of range fall back to the defaults. Height must fit at least the
                // two end hemispheres (2 × radius); for example, radius 0.4 with height 0.7 gives
                // height 1.8.
                if (radius < 0.1f || radius > 1f)
                    radius = 0.4f;
                if (height < 2f * radius || height > 3f)
                    height = 1.8f;

                // Colliders are collected under the physics transform when there is one, otherwise
                // under the entity's own transform.
                Transform root = Traverse.Create(ev)
                    .Field("PhysicsTransform").GetValue<Transform>();
                if (root == null)
                    root = ev.transform;
                List<Collider> cols = new List<Collider>();
                foreach (Collider c in root.GetComponentsInChildren<Collider>())
                {
                    // Disabled colliders, triggers, wheels and non-convex mesh colliders are left
                    // out. Among mesh colliders, Collider.ClosestPoint in Hits supports only
                    // convex ones.
                    if (c == null || !c.enabled || c.isTrigger || c is WheelCollider)
                        continue;
                    MeshCollider mc = c as MeshCollider;
                    if (mc != null && !mc.convex)
                        continue;
                    cols.Add(c);
                }
                // With no solid parts to test against, the game's exit is kept.
                if (cols.Count == 0)
                    return;

                // The exit result carries Origin. Subtracting it gives the scene position that
                // colliders use. Only an offset is added back later, so no conversion is needed on
                // the way out.
                Vector3 feet = __result.position - Origin.position;
                // The push runs from the vehicle root to the exit point in the horizontal plane,
                // straight outward from the body.
                Vector3 away = feet - root.position;
                away.y = 0f;
                // An exit point directly above the root gives no direction, so the vehicle's left
                // side (-right) is used instead.
                if (away.sqrMagnitude < 0.0001f)
                    away = -root.right;
                away.Normalize();

                float moved = 0f;
                // Steps outward until the capsule, widened by Margin, no longer touches any
                // collected collider. For example, if it is clear after 7 steps, moved is 0.35 m.
                while (moved <= MaxMove && Hits(feet + away * moved,
                    radius + Margin, height, cols))
                    moved += Step;

                string cls = ev.EntityClass.entityClassName;
                // moved stays 0 when the game's point was already clear, and nothing is changed.
                if (moved == 0f)
                    return;
                if (moved > MaxMove)
                {
                    Say(cls + ": exit point inside the body, not cleared within " +
                        MaxMove.ToString() + " m; left as the game chose");
                    return;
                }
                RaycastHit wall;
                // Sphere cast from mid-capsule height along the push direction. It reaches the
                // move plus one radius, so the capsule's outer edge at its final spot is covered.
                // The sphere is 0.9 × radius, slightly narrower than the capsule.
                if (Physics.SphereCast(feet + Vector3.up * (height * 0.5f), radius * 0.9f,
                    away, out wall, moved + radius, (1 << 30) | (1 << 23) | (1 << 19) | (1 << 16)))
                {
                    Say(cls + ": exit point inside the body but a wall " +
                        wall.distance.ToString("0.00") + " m out; left as the game chose");
                    return;
                }
                // Only the position changes; the rotation the game chose is kept.
                __result.position += away * moved;
                Say(cls + ": exit point moved " + moved.ToString("0.00") +
                    " m out of the body (player radius " + radius.ToString("0.00") + " m)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioExit] " + e.Message);
            }
        }

        // The game found no exit: if the vehicle stands in the hold of a Pellavio
        // plane, look for a free spot on the hold floor behind, then ahead of it,
        // at the centreline and a little to either side.
        private static void HoldExit(Entity who, EntityVehicle ev,
            ref AttachedToEntitySlotExit res)
        {
            // Only the local player is moved, and only when the vehicle has its own rigidbody to
            // tell it apart from whatever carries it.
            if (ev == null || ev.vehicleRB == null || !(who is EntityPlayerLocal))
                return;
            Transform rootA = ev.PhysicsTransform != null ? ev.PhysicsTransform : ev.transform;
            World world0 = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world0 == null)
                return;
            Rigidbody carRB = null;
            float best = float.MaxValue;
            // Casts 3 m straight down from 0.6 m above the root, through every layer. The nearest
            // hit that is not part of this vehicle decides what it stands on.
            foreach (RaycastHit h in Physics.RaycastAll(rootA.position + Vector3.up * 0.6f,
                Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null || c.attachedRigidbody == ev.vehicleRB)
                    continue;
                if (c.transform.IsChildOf(rootA))
                    continue;          // own mesh: never the surface, never a new candidate
                if (h.distance < best)
                {
                    best = h.distance;
                    // The nearest hit wins even when it has no rigidbody, so a vehicle standing on
                    // plain ground leaves carRB null.
                    carRB = c.attachedRigidbody;
                }
            }
            if (carRB == null)
                return;             // nothing with a rigidbody under the vehicle
            EntityMzPlane plane = null;
            // Linear scan over all world entities for the plane whose rigidbody is the one under
            // the vehicle.
            foreach (Entity e in world0.Entities.list)
            {
                EntityMzPlane p = e as EntityMzPlane;
                if (p != null && p.vehicleRB == carRB)
                {
                    plane = p;
                    break;
                }
            }
            if (plane == null)
                return;             // the vehicle we landed on is not a Pellavio plane

            // the rider's capsule (same lookup as the in-body case)
            float radius = 0.3f, height = 1.7f;
            try
            {
                object cc = Traverse.Create(who).Field("m_characterController").GetValue();
                if (cc != null)
                {
                    Traverse t = Traverse.Create(cc);
                    radius = t.Method("GetRadius", new object[0]).GetValue<float>();
                    height = t.Method("GetHeight", new object[0]).GetValue<float>();
                }
            }
            catch
            {
            }
            // Same clamping as in Post, but with defaults of 0.3 m and 1.7 m.
            if (radius < 0.1f || radius > 1f)
                radius = 0.3f;
            if (height < 2f * radius || height > 3f)
                height = 1.7f;

            Transform root = ev.PhysicsTransform != null ? ev.PhysicsTransform : ev.transform;
            // Forward is flattened to the horizontal. A vehicle pointing straight up or down has
            // no usable forward, and the search is abandoned.
            Vector3 fwdXZ = root.forward;
            fwdXZ.y = 0f;
            if (fwdXZ.sqrMagnitude < 0.0001f)
                return;
            fwdXZ.Normalize();
            float minAl = 0f, maxAl = 0f;            // nose-to-tail extent of the carried vehicle
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger)
                    continue;
                Bounds b = c.bounds;
                // Each collider's world bounds are projected onto the forward axis: a is the
                // centre's offset and half is the horizontal half-length along that axis. For
                // example, forward (1,0,0), a centre 2 m ahead and extents.x 0.5 give a span of
                // 1.5 to 2.5 m. minAl and maxAl start at 0, so the span always includes the root.
                float a = Vector3.Dot(b.center - root.position, fwdXZ);
                float half = Mathf.Abs(fwdXZ.x) * b.extents.x + Mathf.Abs(fwdXZ.z) * b.extents.z;
                if (a - half < minAl)
                    minAl = a - half;
                if (a + half > maxAl)
                    maxAl = a + half;
            }

            // Up × forward gives the vehicle's left in the horizontal plane.
            Vector3 leftXZ = Vector3.Cross(Vector3.up, fwdXZ);
            System.Text.StringBuilder tried = new System.Text.StringBuilder();
            // Search order: behind first (seq 0), then ahead. There are 6 distances 0.3 m apart,
            // and at each one the centreline, 0.25 m left, then 0.25 m right. The first free
            // sample wins.
            for (int seq = 0; seq < 2; seq++)
            {
                for (int step = 0; step < 6; step++)
                {
                    for (int lat = 0; lat < 3; lat++)
                    {
                        // Distance from the root: past the vehicle's end, plus the rider's radius
                        // and 0.25 m. For example, a tail at minAl −2.1 with radius 0.3 at step 1
                        // gives 2.1 + 0.3 + 0.25 + 0.3 = 2.95 m.
                        float alongAhead = (seq == 0 ? -minAl : maxAl) + radius + 0.25f + step * 0.3f;
                        Vector3 dropXZ = root.position + fwdXZ * (seq == 0 ? -alongAhead : alongAhead);
                        float sideOff = (lat == 1 ? 0.25f : lat == 2 ? -0.25f : 0f);
                        // Each sample starts 1 m above the drop point and casts 2.5 m down, so it
                        // finds floors from 1 m above to 1.5 m below the root's height.
                        Vector3 samp = dropXZ + leftXZ * sideOff + Vector3.up * 1.0f;
                        Rigidbody floorRB = null;
                        float best2 = float.MaxValue;
                        Vector3 floorPt = Vector3.zero;
                        foreach (RaycastHit h in Physics.RaycastAll(samp, Vector3.down, 2.5f,
                            -1, QueryTriggerInteraction.Ignore))
                        {
                            Collider c = h.collider;
                            if (c == null || c.attachedRigidbody == ev.vehicleRB)
                                continue;
                            if (c.transform.IsChildOf(rootA))
                                continue;
                            if (h.distance < best2)
                            {
                                best2 = h.distance;
                                floorRB = c.attachedRigidbody;
                                floorPt = h.point;
                            }
                        }
                        // The nearest surface must belong to the same rigidbody that carries the
                        // vehicle. Anything else is recorded and skipped.
                        if (floorRB != carRB)
                        {
                            // Text about failed samples stops growing once it passes 400
                            // characters.
                            if (tried.Length < 400)
                                tried.Append(" " + (seq == 0 ? "-" : "+") + alongAhead.ToString("0.0") +
                                    "/" + lat.ToString() + ":floor " +
                                    (floorRB == null ? "none" : floorRB.name));
                            continue;
                        }
                        // The capsule is lifted 0.06 m off the floor, and its lower sphere sits a
                        // further 0.02 m up. This keeps the floor itself from counting as an
                        // overlap. The test radius is 0.9 × the rider's.
                        Vector3 cap = floorPt + Vector3.up * 0.06f;
                        Collider[] hit = Physics.OverlapCapsule(
                            cap + Vector3.up * (radius + 0.02f),
                            cap + Vector3.up * (height - radius), radius * 0.9f,
                            WorldMask, QueryTriggerInteraction.Ignore);
                        if (hit.Length > 0)
                        {
                            if (tried.Length < 400)
                                tried.Append(" " + (seq == 0 ? "-" : "+") + alongAhead.ToString("0.0") +
                                    "/" + lat.ToString() + ":" + hit[0].name + (hit.Length > 1 ? "+" + (hit.Length - 1).ToString() : ""));
                            continue;
                        }
                        // Origin is added back to turn the scene point into the game's position.
                        // The rider is turned to the vehicle's heading.
                        res.position = cap + Origin.position;
                        res.rotation = new Vector3(0f, rootA.eulerAngles.y, 0f);
                        Say((ev.EntityClass.entityClassName) + " in the hold of " +
                            plane.EntityClass.entityClassName +
                            ": the game found no way off; the rider is put on the hold floor " +
                            alongAhead.ToString("0.0") + " m " +
                            (seq == 0 ? "behind" : "ahead of") + " it");
                        return;
                    }
                }
            }
            Say((ev.EntityClass.entityClassName) + " in the hold of " +
                plane.EntityClass.entityClassName +
                ": no free spot on the hold floor behind or ahead of it; the rider stays where the game leaves him (tried:" + tried + ")");
        }

        // true when a sphere of radius r, stepped up the capsule axis from the
        // feet, comes closer than r to any of the colliders
        private static bool Hits(Vector3 feet, float r, float h, List<Collider> cols)
        {
            float r2 = r * r;
            // Sphere centres run from r up to h − r in 0.2 m steps, with 0.001 of slack for float
            // error. For example, r 0.48 and h 1.8 give centres 0.48, 0.68, 0.88, 1.08 and 1.28.
            for (float up = r; up <= h - r + 0.001f; up += 0.2f)
            {
                Vector3 pt = feet + Vector3.up * up;
                foreach (Collider c in cols)
                    if ((c.ClosestPoint(pt) - pt).sqrMagnitude < r2)
                        return true;
            }
            return false;
        }
    }
}
