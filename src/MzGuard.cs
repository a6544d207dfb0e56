/*
 * Looks once, at the start, for older copies of the add-on's parts loaded in the same game: any
 * other assembly whose name begins with Pellavio (the separate camera DLLs PellavioCam_*, the
 * separate PellavioF117 flight DLL) or a second BriteNor. Each one found is reported with its
 * version and file. The other guards act on them: MzCoreReg leaves mods with their own
 * PellavioCam_*.dll to that DLL, and MzAirInit stands down when PellavioF117 is present.
 */
using System;
using System.Reflection;

namespace BriteNor
{
    public static class MzGuard
    {
        static bool done;

        public static void Start()
        {
            if (done)
            {
                return;
            }
            done = true;
            try
            {
                Assembly mine = typeof(MzGuard).Assembly;
                int found = 0;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a == mine)
                    {
                        continue;
                    }
                    AssemblyName an = a.GetName();
                    string n = an.Name ?? "";
                    if (!n.StartsWith("Pellavio", StringComparison.OrdinalIgnoreCase) && n != mine.GetName().Name)
                    {
                        continue;
                    }
                    found++;
                    string where = "";
                    try { where = a.Location; } catch { }
                    string what = n.StartsWith("PellavioCam_", StringComparison.OrdinalIgnoreCase) ? "; the mod that carries it keeps its own camera"
                        : n.StartsWith("PellavioF117", StringComparison.OrdinalIgnoreCase) ? "; it flies the aircraft, this add-on's flight code stands down"
                        : n == mine.GetName().Name ? "; a second copy of this add-on, remove one" : "";
                    Log.Warning("[PellavioCore] older part loaded beside this one: " + n + " " + an.Version
                        + (string.IsNullOrEmpty(where) ? "" : " (" + where + ")") + what);
                }
                if (found == 0 && MzDbg.On)
                {
                    Log.Out("[PellavioCore] guard: no older Pellavio assemblies loaded");
                }
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioCore] guard: " + e.Message);
            }
        }
    }
}
