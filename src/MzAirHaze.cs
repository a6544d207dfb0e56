/*
 * Thins the game's haze for whoever sits in a plane. Patch hooks the camera render callbacks once
 * on a client. Tick, called each frame by MzAirPlanes with the plane the local player sits in
 * (or null), sets the target: while it has a plane, PreCull lowers RenderSettings.fogDensity to
 * a quarter of the game's value just before the main camera draws, and PostRender puts the
 * game's value back right after. The game's own haze is therefore never changed outside that
 * draw, and a null Tick stops the thinning at once.
 */
using System;
using UnityEngine;

namespace BriteNor
{
    public static class MzAirHaze
    {
        /// <summary>
        /// Share of the game's fog density that the pilot sees.
        /// </summary>
        public const float Thin = 0.25f;

        static bool done;
        /// <summary>
        /// The plane whose rider gets the thin haze; null when nobody local flies.
        /// </summary>
        static EntityMzPlane flown;
        /// <summary>
        /// The game's density saved by PreCull and the camera it was thinned for, which
        /// PostRender uses to put it back.
        /// </summary>
        static float saved;
        static Camera thinned;
        static bool applied;

        public static void Patch()
        {
            if (done)
            {
                return;
            }
            done = true;
            // A dedicated server draws nothing, so there is no haze to thin.
            if (GameManager.IsDedicatedServer)
            {
                return;
            }
            try
            {
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
                Log.Out("[PellavioAir] haze hook on (Camera.onPreCull, onPostRender)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioAir] haze hook off: " + e.Message);
            }
        }

        public static void Tick(EntityMzPlane flownOrNull)
        {
            // Compared as references, so a plane destroyed since the last frame still counts as a
            // change to null.
            if ((object)flownOrNull == (object)flown)
            {
                return;
            }
            if (flownOrNull != null)
            {
                Log.Out("[PellavioAir] haze thinned to " + Mathf.RoundToInt(Thin * 100f) + "% in " + flownOrNull.entityId);
            }
            else
            {
                Log.Out("[PellavioAir] haze back to the game's");
            }
            flown = flownOrNull;
        }

        static void PreCull(Camera c)
        {
            // A draw that ended without its PostRender (its camera destroyed meanwhile) is put
            // back first, so the thinning never compounds.
            if (applied)
            {
                RenderSettings.fogDensity = saved;
                applied = false;
            }
            if (flown == null || c != Camera.main)
            {
                return;
            }
            saved = RenderSettings.fogDensity;
            thinned = c;
            applied = true;
            RenderSettings.fogDensity = saved * Thin;
        }

        static void PostRender(Camera c)
        {
            if (!applied || c != thinned)
            {
                return;
            }
            RenderSettings.fogDensity = saved;
            applied = false;
        }
    }
}
