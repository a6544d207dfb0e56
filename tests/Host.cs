using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace BriteNor.Tests
{
    // Starts the stand-in game as its Main does (Mods/BriteNor and stubs/Mods), feeds it typed
    // commands and returns what it printed.
    public static class Host
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string d = AppContext.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "src", "BriteNor.csproj")))
            {
                d = Path.GetDirectoryName(d);
            }
            return d;
        }

        // The n-th "(x, y, z)" that follows prefix in the log.
        public static System.Numerics.Vector3 Vec(string log, string prefix, int n = 0)
        {
            int at = -1;
            for (int i = 0; i <= n; i++)
            {
                at = log.IndexOf(prefix, at + 1, StringComparison.Ordinal);
                Xunit.Assert.True(at >= 0, "no '" + prefix + "' in: " + log);
            }
            int open = log.IndexOf('(', at), close = log.IndexOf(')', open);
            float[] v = Array.ConvertAll(log.Substring(open + 1, close - open - 1).Split(','), x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
            return new System.Numerics.Vector3(v[0], v[1], v[2]);
        }

        // A fresh user data folder for one test (keys, options and saves live there).
        public static string NewData()
        {
            string d = Path.Combine(Path.GetTempPath(), "britenor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // A mods folder of its own holding a copy of the add-on's folder and the named stand-in
        // mods, for a test that changes what is installed.
        public static string NewMods(params string[] standInMods)
        {
            string d = NewData();
            string core = Path.Combine(d, "BriteNor");
            Directory.CreateDirectory(Path.Combine(core, "Config"));
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "Mods", "BriteNor"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(core, Path.GetRelativePath(Path.Combine(Root, "Mods", "BriteNor"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            foreach (string m in standInMods)
            {
                Directory.CreateSymbolicLink(Path.Combine(d, m), Path.Combine(Root, "stubs", "Mods", m));
            }
            return d;
        }

        // A mod folder of that name in a mods folder, with its ModInfo.xml and an empty Config
        // folder; returns its path.
        public static string NewMod(string mods, string name)
        {
            string d = Path.Combine(mods, name);
            Directory.CreateDirectory(Path.Combine(d, "Config"));
            File.WriteAllText(Path.Combine(d, "ModInfo.xml"), "<xml><Name value=\"" + name + "\"/></xml>");
            return d;
        }

        public static string Run(string commands, bool dedicated = false, string data = null, bool debug = false, string mods = null)
        {
            string game = Path.Combine(AppContext.BaseDirectory, "Game.dll");
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Root
            };
            psi.ArgumentList.Add(game);
            if (dedicated)
            {
                psi.ArgumentList.Add("--dedicated");
            }
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(data ?? NewData());
            if (mods != null)
            {
                psi.ArgumentList.Add(mods);
            }
            else
            {
                psi.ArgumentList.Add(Path.Combine(Root, "Mods"));
                psi.ArgumentList.Add(Path.Combine(Root, "stubs", "Mods"));
            }
            psi.Environment["PELLAVIO_DEBUG"] = debug ? "1" : "0";
            using (Process p = Process.Start(psi))
            {
                Task<string> err = p.StandardError.ReadToEndAsync();
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                p.StandardInput.Write(commands.Replace(";", "\n") + "\nquit\n");
                p.StandardInput.Close();
                if (!p.WaitForExit(180000))
                {
                    p.Kill(true);
                    throw new TimeoutException("the host did not quit: " + output.Result);
                }
                return output.Result + err.Result;
            }
        }
    }
}
