/*
 * Start-up diagnostics. With the debug switch on (PELLAVIO_DEBUG=1), Start logs this mod's name
 * and folder once, then every mod loaded beside it with its folder and whether it carries a
 * PellavioVehicle.txt. Without the switch it logs nothing.
 */
using System;
using System.IO;

namespace BriteNor
{
    public static class MzDiag
    {
        static bool done;

        public static void Start(Mod self)
        {
            if (done || !MzDbg.On)
            {
                return;
            }
            done = true;
            // A failure here only costs the diagnostics, never the start.
            try
            {
                Log.Out("[PellavioCore] debug on (PELLAVIO_DEBUG=1): " + (self != null ? self.Name + " in " + self.Path : "no mod instance"));
                int n = 0;
                foreach (Mod m in ModManager.GetLoadedMods())
                {
                    if (m == null || m == self)
                    {
                        continue;
                    }
                    n++;
                    bool veh = !string.IsNullOrEmpty(m.Path) && File.Exists(Path.Combine(m.Path, "PellavioVehicle.txt"));
                    Log.Out("[PellavioCore]   beside it: " + m.Name + " in " + m.Path + (veh ? " (PellavioVehicle.txt)" : ""));
                }
                Log.Out("[PellavioCore] " + n + " other mod(s) loaded");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioCore] diagnostics: " + e.Message);
            }
        }
    }
}
