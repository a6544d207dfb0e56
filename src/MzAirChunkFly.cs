/*
 * Installs a Harmony prefix on the vehicle's out-of-world check, and that prefix decides on each
 * physics step whether the check runs. The check is skipped only for a live plane that has a
 * driver, or a flying drone, that is at least SafeAgl high or flying fast, for which
 * AdjustBoundsForPlayers returns false, and whose chunk lacks a generated collision mesh or
 * display.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // While flying over chunks that are not generated or displayed yet,
    // skip the vehicle's out-of-world check for this physics step.
    public static class MzAirChunkFly
    {
        public const float SafeAgl = 20f;

        /// <summary>
        /// Set before the try, so a failed attempt is never retried.
        /// </summary>
        private static bool done;
        private static int skips;
        private static float nextLog;

        public static void Patch()
        {
            if (done)
            {
                return;
            }
            done = true;
            try
            {
                MethodInfo orig = typeof(EntityVehicle).GetMethod(
                    "CheckForOutOfWorld",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo pre = typeof(MzAirChunkFly).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic);
                if (orig == null || pre == null)
                {
                    Log.Warning("[PellavioAir] chunk fly off: EntityVehicle.CheckForOutOfWorld not found");
                    return;
                }

                Harmony harmony = new Harmony("pellavio.f117.chunkfly");
                harmony.Patch(orig, prefix: new HarmonyMethod(pre));
                Log.Out("[PellavioAir] chunk fly patch on (EntityVehicle.CheckForOutOfWorld)");
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioAir] chunk fly off: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning true lets the original check run; false skips it.
        /// </summary>
        private static bool Pre(EntityVehicle __instance)
        {
            EntityMzPlane plane = __instance as EntityMzPlane;
            if (plane == null || (!plane.HasDriver && !(plane as EntityMzDrone != null && ((EntityMzDrone)plane).Flying))
                || plane.IsDead() || plane.world == null)
            {
                return true;
            }
            if (plane.aglNow < SafeAgl && !plane.FlyingFast)
            {
                return true;
            }

            Vector3 pos = plane.position;
            Vector3 adjusted = pos;
            // Adjusts a copy, so plane.position stays unchanged.
            if (plane.world.AdjustBoundsForPlayers(ref adjusted, 0.2f))
            {
                return true;
            }

            // Flooring rounds toward negative infinity, so x = -3.7 becomes -4.
            Chunk chunk = plane.world.GetChunkFromWorldPos(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y), Mathf.FloorToInt(pos.z)) as Chunk;
            if (chunk != null && chunk.IsCollisionMeshGenerated && chunk.IsDisplayed)
            {
                return true;
            }

            skips++;
            // nextLog starts at 0, so the first skip logs at once, and later logs come at least
            // ten seconds apart.
            if (Time.time >= nextLog)
            {
                nextLog = Time.time + 10f;
                Log.Out("[PellavioAir] flying over loading chunks: kept speed " + skips +
                    " physics steps (AGL " + plane.aglNow.ToString("F0") + " m)");
                // Resets the count, so each log reports only the steps since the previous one.
                skips = 0;
            }
            return false;
        }
    }
}
