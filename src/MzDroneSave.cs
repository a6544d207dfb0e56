/*
 * Rewrites the saved record of any drone that is flying when vehicles are saved or unloaded, so it
 * reloads at its home stand instead of in mid-air. Patch installs two Harmony postfixes on
 * VehicleManager, and only once. PostList edits the creation records returned for saving, and
 * PostRemove edits the record kept for an unloaded drone. Both hand each match to Fix, and any
 * error is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    public static class MzDroneSave
    {
        /// <summary>
        /// Set before the attempt, so a patch that failed is not tried again on a later call.
        /// </summary>
        static bool done;

        public static void Patch()
        {
            if (done)
            {
                return;
            }
            done = true;
            try
            {
                Harmony h = new Harmony("pellavio.air.dronesave");
                // Finds public or non-public instance methods. The second set finds the private
                // static postfixes below.
                BindingFlags pub = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                BindingFlags nonpub = BindingFlags.Static | BindingFlags.NonPublic;
                MethodInfo list = typeof(VehicleManager).GetMethod("GetVehiclesECDList", pub);
                MethodInfo remove = typeof(VehicleManager).GetMethod("RemoveTrackedVehicle", pub);
                if (list == null || remove == null)
                {
                    Log.Warning("[PellavioDrone] save patch off: VehicleManager methods not found");
                    return;
                }
                h.Patch(list, postfix: new HarmonyMethod(
                    typeof(MzDroneSave).GetMethod("PostList", nonpub)));
                h.Patch(remove, postfix: new HarmonyMethod(
                    typeof(MzDroneSave).GetMethod("PostRemove", nonpub)));
                Log.Out("[PellavioDrone] save patch on (VehicleManager.GetVehiclesECDList, RemoveTrackedVehicle)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDrone] save patch off: " + e.Message);
            }
        }

        // a drone saved while airborne is stored at its home stand instead
        static void Fix(EntityCreationData ecd, EntityMzDrone d)
        {
            // Example: a home of (10, 5, 20) is saved as (10, 5.3, 20). The rotation keeps only
            // the home yaw, so pitch and roll become zero.
            ecd.pos = d.Home + Vector3.up * 0.3f;
            ecd.rot = new Vector3(0f, d.homeYaw, 0f);
        }

        /// <summary>
        /// Runs after GetVehiclesECDList. For each active drone that is flying and has a home, it
        /// finds that drone's record in the returned list by entity id and moves it home. Grounded
        /// drones and drones without a home keep their saved pose.
        /// </summary>
        static void PostList(VehicleManager __instance, List<EntityCreationData> __result)
        {
            try
            {
                foreach (EntityVehicle ev in __instance.vehiclesActive)
                {
                    EntityMzDrone d = ev as EntityMzDrone;
                    if (d == null || !d.Flying || !d.homeSet)
                    {
                        continue;
                    }
                    foreach (EntityCreationData e in __result)
                    {
                        if (e.id == d.entityId)
                        {
                            Fix(e, d);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDrone] save: " + e.Message);
            }
        }

        /// <summary>
        /// Runs after RemoveTrackedVehicle, and acts only on a flying drone with a home that was
        /// removed as Unloaded. Its record is searched for in vehiclesUnloaded, where the original
        /// method will already have put it. If there is no match, nothing changes.
        /// </summary>
        static void PostRemove(VehicleManager __instance, EntityVehicle _vehicle,
            EnumRemoveEntityReason _reason)
        {
            try
            {
                EntityMzDrone d = _vehicle as EntityMzDrone;
                if (d == null || !d.Flying || !d.homeSet
                    || _reason != EnumRemoveEntityReason.Unloaded)
                {
                    return;
                }
                foreach (EntityCreationData e in __instance.vehiclesUnloaded)
                {
                    if (e.id == d.entityId)
                    {
                        Fix(e, d);
                        Log.Out("[PellavioDrone] " + d.entityId + ": unloaded in the air at "
                            + d.position.ToString("F0")
                            + ": kept at its stand " + d.Home.ToString("F0"));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDrone] unload: " + e.Message);
            }
        }
    }
}
