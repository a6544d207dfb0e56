// Stand-in for Unity's Screen (a 1920x1080 window), Debug (log lines to standard output),
// AssetBundle (a bundle is a plain folder, whose files are its assets, or a plain text file listing
// asset names one a line; LoadAsset gives a blank placeholder of the asked type, since there is no
// art) and UnityEngine.Scripting.PreserveAttribute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> hostLoaded = new List<AssetBundle>();

        private readonly string hostPath;
        private readonly HashSet<string> hostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle(string path)
        {
            hostPath = Path.GetFullPath(path);
            name = Path.GetFileName(path);
            if (Directory.Exists(path))
            {
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    hostNames.Add(Path.GetRelativePath(path, f).Replace('\\', '/'));
                }
            }
            else
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string n = line.Trim();
                    if (n.Length > 0 && !n.StartsWith("#", StringComparison.Ordinal))
                    {
                        hostNames.Add(n);
                    }
                }
            }
        }

        // A plain bundle holds no scenes.
        public bool isStreamedSceneAssetBundle
        {
            get { return false; }
        }

        // Null when nothing is at path or the same bundle is already loaded, as in Unity.
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                return null;
            }
            string full = Path.GetFullPath(path);
            foreach (AssetBundle b in hostLoaded)
            {
                if (string.Equals(b.hostPath, full, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            var bundle = new AssetBundle(path);
            hostLoaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return hostLoaded.ToArray();
        }

        public bool Contains(string name)
        {
            return name != null && hostNames.Contains(name);
        }

        // A blank object of type T named after the asset (a GameObject, a 1x1 texture, a shader ...).
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!Contains(name))
            {
                return null;
            }
            string stem = Path.GetFileNameWithoutExtension(name);
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
            {
                return (T)(Object)new GameObject(stem);
            }
            T asset = (T)Blank(typeof(T), stem);
            if (string.IsNullOrEmpty(asset.name))
            {
                asset.name = stem;
            }
            return asset;
        }

        // The simplest constructor: none, else the one with fewest int/string parameters (1, stem).
        private static object Blank(Type t, string stem)
        {
            ConstructorInfo best = null;
            foreach (ConstructorInfo c in t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                bool plain = true;
                foreach (ParameterInfo p in c.GetParameters())
                {
                    plain &= p.ParameterType == typeof(int) || p.ParameterType == typeof(string);
                }
                if (plain && (best == null || c.GetParameters().Length < best.GetParameters().Length))
                {
                    best = c;
                }
            }
            if (best == null)
            {
                return HostNew(t);
            }
            ParameterInfo[] ps = best.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = ps[i].ParameterType == typeof(int) ? (object)1 : stem;
            }
            return best.Invoke(args);
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
