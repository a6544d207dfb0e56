// Stand-in for the game's services: Log, mods (Mod, ModManager, IModApi), the console
// (ConsoleCmdAbstract, CommandSenderInfo, SdtdConsole), folders (GameIO), options (GamePrefs,
// EnumGamePrefs), text parsing (StringParsers), constants and the floating origin (Origin).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

public static class Log
{
    public static void Out(string _s)
    {
        Console.WriteLine(_s);
    }

    public static void Warning(string _s)
    {
        Console.WriteLine("WRN " + _s);
    }

    public static void Error(string _s)
    {
        Console.WriteLine("ERR " + _s);
    }
}

// One loaded mod: its name and its folder.
public class Mod
{
    public string Name;
    public string Path;
}

public static class ModManager
{
    static readonly List<Mod> loaded = new List<Mod>();

    public static List<Mod> GetLoadedMods()
    {
        return loaded;
    }

    // The host registers each mod it loads, in load order.
    public static void RegisterMod(Mod _mod)
    {
        loaded.Add(_mod);
    }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public struct CommandSenderInfo
{
}

public abstract class ConsoleCmdAbstract
{
    public virtual bool IsExecuteOnClient
    {
        get { return false; }
    }

    public abstract string[] getCommands();

    public abstract string getDescription();

    public virtual string getHelp()
    {
        return null;
    }

    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

// The game's console: commands by name; Output prints a line to standard output.
public class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();

    readonly Dictionary<string, ConsoleCmdAbstract> commands = new Dictionary<string, ConsoleCmdAbstract>(StringComparer.OrdinalIgnoreCase);

    public void Output(string _line)
    {
        Console.WriteLine(_line);
    }

    // Registers every non-abstract ConsoleCmdAbstract subclass of the assembly; returns how many.
    public int RegisterCommands(Assembly _assembly)
    {
        int n = 0;
        Type[] types;
        try
        {
            types = _assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types;
        }
        foreach (Type t in types)
        {
            if (t == null || t.IsAbstract || !typeof(ConsoleCmdAbstract).IsAssignableFrom(t))
            {
                continue;
            }
            ConsoleCmdAbstract c = (ConsoleCmdAbstract)Activator.CreateInstance(t);
            foreach (string name in c.getCommands())
            {
                commands[name] = c;
            }
            n++;
        }
        return n;
    }

    // Runs one console line ("name arg arg"); false when no command has that name.
    public bool ExecuteSync(string _command)
    {
        string[] parts = _command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCmdAbstract c;
        if (parts.Length == 0 || !commands.TryGetValue(parts[0], out c))
        {
            return false;
        }
        List<string> args = new List<string>(parts);
        args.RemoveAt(0);
        c.Execute(args, new CommandSenderInfo());
        return true;
    }
}

public static class GameIO
{
    // Set by the host; when null the folder is $HOME/.standin-game (or the temp folder).
    public static string UserDataDir;

    public static string GetUserGameDataDir()
    {
        string dir = UserDataDir;
        if (string.IsNullOrEmpty(dir))
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = System.IO.Path.GetTempPath();
            }
            dir = System.IO.Path.Combine(home, ".standin-game");
        }
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetSaveGameDir()
    {
        string dir = System.IO.Path.Combine(GetUserGameDataDir(), "Saves", "World", "Game");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }
}

public enum EnumGamePrefs
{
    OptionsOverallAudioVolumeLevel,
    OptionsSoundVolumeLevel,
    OptionsSoundVolumeEnv,
    OptionsSfxVolume
}

public static class GamePrefs
{
    static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>();

    // Volumes default to full.
    public static float GetFloat(EnumGamePrefs _eProperty)
    {
        object v;
        return values.TryGetValue(_eProperty, out v) ? Convert.ToSingle(v, CultureInfo.InvariantCulture) : 1f;
    }

    public static void Set(EnumGamePrefs _eProperty, object _value)
    {
        values[_eProperty] = _value;
    }
}

public static class StringParsers
{
    static string Cut(string _input, int _startIndex, int _endIndex)
    {
        int end = _endIndex < 0 ? _input.Length - 1 : _endIndex;
        return _input.Substring(_startIndex, end - _startIndex + 1).Trim();
    }

    public static float ParseFloat(string _input, int _startIndex = 0, int _endIndex = -1, NumberStyles _style = NumberStyles.Any)
    {
        return float.Parse(Cut(_input, _startIndex, _endIndex), _style, CultureInfo.InvariantCulture);
    }

    public static bool ParseBool(string _input, int _startIndex = 0, int _endIndex = -1, bool _invalidAsFalse = true)
    {
        string s = Cut(_input, _startIndex, _endIndex);
        if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            return true;
        }
        if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0" || _invalidAsFalse)
        {
            return false;
        }
        throw new FormatException("not a bool: " + s);
    }

    // "x, y, z" or "x y z", optionally in brackets.
    public static UnityEngine.Vector3 ParseVector3(string _input, int _startIndex = 0, int _endIndex = -1)
    {
        string s = Cut(_input, _startIndex, _endIndex).Trim('(', ')', ' ');
        string[] p = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 3)
        {
            throw new FormatException("not a vector: " + s);
        }
        return new UnityEngine.Vector3(ParseFloat(p[0]), ParseFloat(p[1]), ParseFloat(p[2]));
    }
}

public static class Constants
{
    // How far a player reaches to use a thing, in metres.
    public const float cPlayerInteractDistance = 5f;
}

// The floating origin: scene position = world position - Origin.position.
public static class Origin
{
    public static UnityEngine.Vector3 position;

    public static event Action<UnityEngine.Vector3> OriginChanged;

    // Particle systems that move with the origin when it shifts.
    public static readonly List<UnityEngine.Transform> particleSystemTs = new List<UnityEngine.Transform>();
}
