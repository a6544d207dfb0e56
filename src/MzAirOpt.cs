/*
 * The saved aircraft option: easy helicopter controls. EasyHeli is read by the helicopter's
 * physics, its data strip and the seat HUD, and toggled with K in a helicopter. Load reads the
 * file once per start (later calls change nothing); Save writes it at once. The file,
 * airoptions.txt, sits beside the key file that MzKeys writes, in the BriteNor folder under the
 * user's game data folder, and holds one line: easyHeli=on or easyHeli=off.
 */
using System;
using System.IO;

namespace BriteNor
{
    public static class MzAirOpt
    {
        /// <summary>
        /// Off until a saved file says otherwise: the full flight model.
        /// </summary>
        public static bool EasyHeli;
        static bool loaded;

        static string File_
        {
            get { return Path.Combine(GameIO.GetUserGameDataDir(), "BriteNor", "airoptions.txt"); }
        }

        public static void Load()
        {
            // Set before the read, so a file that cannot be read is not retried and the default
            // stays.
            if (loaded) return;
            loaded = true;
            try
            {
                string file = File_;
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim() == "easyHeli") EasyHeli = line.Substring(eq + 1).Trim().ToLowerInvariant() == "on";
                }
                Log.Out("[PellavioAir] options loaded: easy helicopter controls " + (EasyHeli ? "on" : "off"));
            }
            catch (Exception e) { Log.Warning("[PellavioAir] options file not read, defaults used: " + e.Message); }
        }

        public static void Save()
        {
            try
            {
                // Marks the option as loaded too, so a later Load does not read back over it.
                loaded = true;
                Directory.CreateDirectory(Path.GetDirectoryName(File_));
                File.WriteAllLines(File_, new[] { "easyHeli=" + (EasyHeli ? "on" : "off") });
            }
            catch (Exception e) { Log.Warning("[PellavioAir] options not saved: " + e.Message); }
        }
    }
}
