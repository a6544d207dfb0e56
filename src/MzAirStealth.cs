/*
 * Makes enemies ignore a player who is riding a plane flagged stealthy. It does this with a
 * Harmony postfix on Entity.IsIgnoredByAI, which Patch installs once and logs as on or off. Post
 * can only turn a false answer into true, never the reverse.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    public static class MzAirStealth
    {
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
                MethodInfo m = typeof(Entity).GetMethod("IsIgnoredByAI",
                    BindingFlags.Instance | BindingFlags.Public);
                MethodInfo p = typeof(MzAirStealth).GetMethod("Post",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (m == null || p == null)
                {
                    Log.Warning("[PellavioAir] stealth off: Entity.IsIgnoredByAI not found");
                    return;
                }
                Harmony h = new Harmony("pellavio.f117.stealth");
                h.Patch(m, postfix: new HarmonyMethod(p));
                Log.Out("[PellavioAir] stealth patch on (Entity.IsIgnoredByAI)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioAir] stealth off: " + e.Message);
            }
        }

        /// <summary>
        /// An entity that is already ignored stays ignored. Non-players, and players not attached
        /// to an EntityMzPlane, keep the original answer. The stealthy flag is read on every call,
        /// so changing it takes effect at once.
        /// </summary>
        static void Post(Entity __instance, ref bool __result)
        {
            if (__result)
            {
                return;
            }
            EntityPlayer ep = __instance as EntityPlayer;
            if (ep == null)
            {
                return;
            }
            EntityMzPlane pl = ep.AttachedToEntity as EntityMzPlane;
            if (pl != null && pl.stealthy)
            {
                __result = true;
            }
        }
    }
}
