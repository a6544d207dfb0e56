/*
 * What the gunner's thermal picture needs: its shader. Ready looks for it once, in the add-on's
 * air bundle (mzAirThermal) and then by name (Pellavio/Thermal), keeps it in Look when this
 * machine's graphics support it, logs the outcome, and from then on answers from that one look.
 * MzAirPlanes lets H switch the picture on only while Ready is true, and MzAirGunnerCam draws the
 * gunner's camera with Look as its replacement shader.
 */
using System;
using UnityEngine;

namespace BriteNor
{
    public static class MzAirThermal
    {
        /// <summary>
        /// The thermal shader; null until Ready has found a supported one.
        /// </summary>
        public static Shader Look;
        static bool tried;

        public static bool Ready()
        {
            if (tried) return Look != null;
            tried = true;
            Shader sh = null;
            string how = "";
            try
            {
                sh = DataLoader.LoadAsset<Shader>(MzAir.Bundle + "mzAirThermal", false);
                if (sh != null) how = "air bundle";
            }
            catch (Exception e) { Log.Warning("[PellavioAir] thermal shader via the game loader: " + e.Message); }
            if (sh == null)
            {
                sh = Shader.Find("Pellavio/Thermal");
                if (sh != null) how = "Shader.Find";
            }
            if (sh != null && sh.isSupported)
            {
                Look = sh;
                Log.Out("[PellavioAir] thermal picture ready (" + how + ")");
            }
            else
            {
                Log.Out("[PellavioAir] thermal picture not available: " + (sh == null ? "shader missing" : "shader not supported here"));
            }
            return Look != null;
        }
    }
}
