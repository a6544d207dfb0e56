// Stand-in for the game's start. It does what the game does when it loads mods and a world, in
// that order: reads the mods folders (a sub-folder a mod, with ModInfo.xml), loads each mod's DLLs,
// calls every IModApi.InitMod, registers the console commands, reads every mod's config (items,
// blocks, recipes, entity classes, vehicles, XUi styles and windows, Localization.txt), creates
// the world with flat ground and, unless --dedicated, the local player with a humanoid skeleton
// and a skinned body, then the vehicles saved at the last quit. Then it runs typed commands from
// standard input, one a line (see Help), and prints what each did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

/// <summary>
/// Main reads its arguments first: --dedicated marks a dedicated server, --data takes the next
/// argument as the user data folder, and any other argument is a mods folder, with Mods used when
/// none is given. Start then sets up the game and stores it in the static world and player fields,
/// which Run and its helpers share; player stays unset on a dedicated server. Each later input line
/// goes to Run, except blank lines and lines starting with #, which are skipped. Run splits the
/// line on spaces and switches on the first word; if a command throws, the exception is printed
/// with the line and reading goes on. Several commands advance HostLoop by a frame before printing,
/// so the printed state follows the change. When input ends or quit is read, the world is saved if
/// one exists and the host loop stops.
/// </summary>
public static class Program
{
    // Height of the flat ground's top; the add-on treats a ground height of 0 or less as none.
    public const float Ground = 40f;

    static World world;
    static EntityPlayerLocal player;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        List<string> folders = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--dedicated")
            {
                GameManager.IsDedicatedServer = true;
            }
            else if (args[i] == "--data" && i + 1 < args.Length)
            {
                GameIO.UserDataDir = args[++i];
            }
            else
            {
                folders.Add(args[i]);
            }
        }
        if (folders.Count == 0)
        {
            folders.Add("Mods");
        }
        Start(folders);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line == "quit")
            {
                break;
            }
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERR command '" + line + "': " + e);
            }
        }
        if (GameManager.Instance != null && GameManager.Instance.World != null)
        {
            GameManager.Instance.SaveAndCleanupWorld();
        }
        HostLoop.Quit();
        Console.WriteLine("bye");
        return 0;
    }

    static void Start(List<string> _folders)
    {
        List<Mod> mods = new List<Mod>();
        List<Assembly> assemblies = new List<Assembly>();
        Dictionary<Assembly, Mod> owner = new Dictionary<Assembly, Mod>();
        foreach (string folder in _folders)
        {
            if (!Directory.Exists(folder))
            {
                Console.WriteLine("WRN no mods folder " + folder);
                continue;
            }
            foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string info = Path.Combine(dir, "ModInfo.xml");
                if (!File.Exists(info))
                {
                    continue;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(info);
                XmlElement name = doc.DocumentElement["Name"];
                Mod mod = new Mod { Name = name != null ? name.GetAttribute("value") : Path.GetFileName(dir), Path = Path.GetFullPath(dir) };
                ModManager.RegisterMod(mod);
                mods.Add(mod);
                foreach (string dll in Directory.GetFiles(dir, "*.dll").OrderBy(d => d, StringComparer.Ordinal))
                {
                    if (Path.GetFileName(dll) == "0Harmony.dll")
                    {
                        continue;
                    }
                    Assembly a = Assembly.LoadFrom(Path.GetFullPath(dll));
                    owner[a] = mod;
                    assemblies.Add(a);
                }
                Console.WriteLine("mod " + mod.Name + " (" + mod.Path + ")");
            }
        }
        GameObject gmObject = new GameObject("GameManager");
        UnityEngine.Object.DontDestroyOnLoad(gmObject);
        GameManager gm = gmObject.AddComponent<GameManager>();
        ((Platform.HostPlatform)Platform.PlatformManager.NativePlatform).Input = new PlayerInputManager();
        foreach (Assembly a in assemblies)
        {
            foreach (Type t in a.GetTypes())
            {
                if (typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                {
                    ((IModApi)Activator.CreateInstance(t)).InitMod(owner[a]);
                }
            }
        }
        foreach (Assembly a in assemblies)
        {
            SdtdConsole.Instance.RegisterCommands(a);
        }
        foreach (Mod mod in mods)
        {
            string config = Path.Combine(mod.Path, "Config");
            Load(Path.Combine(config, "items.xml"), p => ItemClass.LoadXml(p));
            Load(Path.Combine(config, "blocks.xml"), p => Block.LoadXml(p));
        }
        foreach (Mod mod in mods)
        {
            string config = Path.Combine(mod.Path, "Config");
            Load(Path.Combine(config, "recipes.xml"), p => CraftingManager.LoadXml(p));
            Load(Path.Combine(config, "entityclasses.xml"), p => EntityClass.LoadXml(p));
            Load(Path.Combine(config, "vehicles.xml"), p => Vehicle.LoadXml(p));
            Load(Path.Combine(config, "XUi", "styles.xml"), p => XUiFromXml.LoadStyles(p));
            Load(Path.Combine(config, "XUi", "windows.xml"), p => XUiFromXml.LoadWindows(p));
            Load(Path.Combine(config, "Localization.txt"), p => Localization.LoadCsv(p));
        }
        world = gm.CreateWorld(Ground);
        GameObject ground = new GameObject("Terrain");
        ground.layer = 16;
        ground.transform.position = new Vector3(0f, Ground - 50f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(20000f, 100f, 20000f);
        if (!GameManager.IsDedicatedServer)
        {
            int cls = EntityClass.Add("playerLocal", typeof(EntityPlayerLocal));
            player = (EntityPlayerLocal)EntityFactory.CreateEntity(cls, new Vector3(0f, Ground, 0f), Vector3.zero);
            Skeleton(player.ModelTransform);
            world.SpawnEntityInWorld(player);
            LocalPlayerUI.Create(player, Platform.PlatformManager.NativePlatform.Input.PrimaryPlayer);
            Console.WriteLine("player " + player.entityId + " at " + player.position);
        }
        gm.LoadVehicles();
        HostLoop.Frame();
        Console.WriteLine("ready");
    }

    static void Load(string _path, Action<string> _load)
    {
        if (File.Exists(_path))
        {
            _load(_path);
        }
    }

    // The humanoid bones under the player's model, named as the game's player rig names them.
    static readonly string[] Bones =
    {
        "Hips|Model|0,1,0", "Spine|Hips|0,0.1,0", "Spine1|Spine|0,0.15,0", "Spine2|Spine1|0,0.15,0",
        "Neck|Spine2|0,0.15,0", "Head|Neck|0,0.1,0",
        "LeftUpLeg|Hips|-0.1,-0.05,0", "LeftLeg|LeftUpLeg|0,-0.42,0", "LeftFoot|LeftLeg|0,-0.42,0", "LeftToeBase|LeftFoot|0,-0.05,0.12",
        "RightUpLeg|Hips|0.1,-0.05,0", "RightLeg|RightUpLeg|0,-0.42,0", "RightFoot|RightLeg|0,-0.42,0", "RightToeBase|RightFoot|0,-0.05,0.12",
        "LeftShoulder|Spine2|-0.05,0.12,0", "LeftArm|LeftShoulder|-0.12,0,0", "LeftForeArm|LeftArm|-0.28,0,0", "LeftHand|LeftForeArm|-0.25,0,0.02",
        "RightShoulder|Spine2|0.05,0.12,0", "RightArm|RightShoulder|0.12,0,0", "RightForeArm|RightArm|0.28,0,0", "RightHand|RightForeArm|0.25,0,0.02"
    };

    static void Skeleton(Transform _model)
    {
        Dictionary<string, Transform> made = new Dictionary<string, Transform> { { "Model", _model } };
        List<string> all = new List<string>(Bones);
        foreach (string side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? -1f : 1f;
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            for (int f = 0; f < fingers.Length; f++)
            {
                string parent = side + "Hand";
                for (int j = 1; j <= 4; j++)
                {
                    string bone = side + "Hand" + fingers[f] + j;
                    string off = j == 1 ? (s * 0.08f).ToString(CultureInfo.InvariantCulture) + ",0," + (0.03f - f * 0.015f).ToString(CultureInfo.InvariantCulture) : (s * 0.03f).ToString(CultureInfo.InvariantCulture) + ",0,0";
                    all.Add(bone + "|" + parent + "|" + off);
                    parent = bone;
                }
            }
        }
        foreach (string b in all)
        {
            string[] p = b.Split('|');
            string[] v = p[2].Split(',');
            Transform t = new GameObject(p[0]).transform;
            t.SetParent(made[p[1]], false);
            t.localPosition = new Vector3(F(v[0]), F(v[1]), F(v[2]));
            made[p[0]] = t;
        }
        Body(_model, made);
    }

    // The player's body: a skinned mesh of tubes, six rings of 12 vertices along each bone to
    // each of its child bones (and up from the head), skinned to that bone and bound in the pose
    // the rig was built in.
    static void Body(Transform _model, Dictionary<string, Transform> _bones)
    {
        List<Transform> bones = new List<Transform>();
        List<Vector3> verts = new List<Vector3>();
        List<BoneWeight> weights = new List<BoneWeight>();
        List<int> tris = new List<int>();
        GameObject body = new GameObject("Body");
        body.transform.SetParent(_model, false);
        foreach (KeyValuePair<string, Transform> kv in _bones)
        {
            Transform b = kv.Value;
            if (b == _model)
            {
                continue;
            }
            int bi = bones.Count;
            bones.Add(b);
            List<Vector3> ends = new List<Vector3>();
            for (int c = 0; c < b.childCount; c++)
            {
                ends.Add(b.GetChild(c).position);
            }
            if (kv.Key == "Head")
            {
                ends.Add(b.position + Vector3.up * 0.22f);
            }
            string n = kv.Key;
            float r = n.Contains("Hand") && n != "LeftHand" && n != "RightHand" ? 0.01f : n == "LeftHand" || n == "RightHand" ? 0.03f
                : n.StartsWith("Spine") || n == "Hips" ? 0.13f : n == "Head" ? 0.1f : n.EndsWith("UpLeg") ? 0.08f
                : n.EndsWith("Leg") ? 0.055f : n.EndsWith("ForeArm") ? 0.04f : 0.05f;
            foreach (Vector3 end in ends)
            {
                Vector3 a = b.position, d = end - a;
                if (d.sqrMagnitude < 1e-6f)
                {
                    continue;
                }
                Vector3 u = Vector3.Cross(d, Mathf.Abs(d.normalized.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 w = Vector3.Cross(d.normalized, u);
                int first = verts.Count;
                for (int k = 0; k < 6; k++)
                {
                    for (int j = 0; j < 12; j++)
                    {
                        float ang = j * Mathf.PI / 6f;
                        verts.Add(body.transform.InverseTransformPoint(a + d * (k / 5f) + (u * Mathf.Cos(ang) + w * Mathf.Sin(ang)) * r));
                        weights.Add(new BoneWeight { boneIndex0 = bi, weight0 = 1f });
                        if (k > 0)
                        {
                            int p0 = first + (k - 1) * 12 + j, p1 = first + (k - 1) * 12 + (j + 1) % 12;
                            tris.AddRange(new[] { p0, p0 + 12, p1, p1, p0 + 12, p1 + 12 });
                        }
                    }
                }
            }
        }
        Matrix4x4[] bind = new Matrix4x4[bones.Count];
        for (int i = 0; i < bind.Length; i++)
        {
            bind[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
        }
        Mesh mesh = new Mesh { name = "PlayerBody" };
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bind;
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.bones = bones.ToArray();
        smr.sharedMesh = mesh;
    }

    static float F(string _s)
    {
        return float.Parse(_s, CultureInfo.InvariantCulture);
    }

    static Vector3 V(string[] _w, int _at)
    {
        return new Vector3(F(_w[_at]), F(_w[_at + 1]), F(_w[_at + 2]));
    }

    static void Help()
    {
        Console.WriteLine("commands: spawn <class> <x> <y> <z> [yaw] | enter <id> [seat] | rider <id> <seat> <name> | exit | press|hold|release <key> (KeyCode name, Mouse0/Mouse1/Mouse2)"
            + " | mouse <dx> <dy> | scroll <d> | step <frames> | wait <seconds> | sleep <seconds> | give <item> <count> | store <id> <item> <count>"
            + " | assemble [<id>] | slot <n> <item>|empty | shift <item> | block <x> <y> <z> [<block> [owned]] | explode <x> <y> <z> <item> [yaw] | join <x> <y> <z> | receive <player> <package> <args> | reach <id> | collider <name> <layer> <centre> <size> | repair <id> <amount> | refuel <id> | tp <x> <y> <z> | options [open|bind <action> <key>|save|close|look on|off] | show [id] | camera | time <t> | fog | object <name> | marker <name> <x> <y> <z> | markers | pose <name> | lines <name> | lights <name> | cvar <name> [value] | sounds <id> | destroy <name> | materials <id> | recipes | screen | console <command line> | quit");
    }

    static void Run(string _line)
    {
        string[] w = _line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "help":
                Help();
                break;
            case "spawn":
            {
                Entity e = EntityFactory.CreateEntity(EntityClass.FromString(w[1]), V(w, 2), new Vector3(0f, w.Length > 5 ? F(w[5]) : 0f, 0f));
                if (e == null)
                {
                    Console.WriteLine("no entity class " + w[1]);
                    break;
                }
                world.SpawnEntityInWorld(e);
                Console.WriteLine("spawned " + w[1] + " " + e.entityId + " at " + e.position);
                break;
            }
            case "enter":
            {
                Entity v = world.GetEntity(int.Parse(w[1]));
                player.StartAttachToEntity(v, w.Length > 2 ? int.Parse(w[2]) : -1);
                HostLoop.Frame();
                Console.WriteLine(player.AttachedToEntity != null ? "seated in " + v.entityId + " seat " + ((EntityVehicle)v).FindAttachSlot(player) : "not seated");
                break;
            }
            case "rider":
            {
                // Another player, as this client sees one, gets into a vehicle's seat.
                EntityVehicle v = (EntityVehicle)world.GetEntity(int.Parse(w[1]));
                EntityPlayer other = (EntityPlayer)EntityFactory.CreateEntity(EntityClass.Add("player", typeof(EntityPlayer)), v.position, Vector3.zero);
                other.PlayerDisplayName = w[3];
                world.SpawnEntityInWorld(other);
                other.StartAttachToEntity(v, int.Parse(w[2]));
                HostLoop.Frame();
                Console.WriteLine("rider " + w[3] + " " + other.entityId + (other.AttachedToEntity != null ? " in " + v.entityId + " seat " + v.FindAttachSlot(other) : " not seated"));
                break;
            }
            case "exit":
                player.SendDetach();
                HostLoop.Frame();
                Console.WriteLine("out at " + player.position);
                break;
            case "press":
                Key(w[1], true);
                HostLoop.Frame();
                Key(w[1], false);
                HostLoop.Frame();
                break;
            case "hold":
                Key(w[1], true);
                break;
            case "release":
                Key(w[1], false);
                break;
            case "mouse":
                Input.HostMouseMove(F(w[1]), F(w[2]));
                break;
            case "scroll":
                Input.HostScroll(F(w[1]));
                break;
            case "step":
                for (int i = int.Parse(w[1]); i > 0; i--)
                {
                    HostLoop.Frame();
                }
                break;
            case "wait":
                HostLoop.Run(F(w[1]));
                break;
            case "sleep":
                // Real time passes with no frame run, as on a slow machine: work on other threads
                // goes on.
                System.Threading.Thread.Sleep((int)(F(w[1]) * 1000f));
                break;
            case "give":
                Console.WriteLine(player.bag.AddItem(new ItemStack(ItemClass.GetItem(w[1]), int.Parse(w[2]))) ? "given" : "bag full");
                break;
            case "store":
                Console.WriteLine(((EntityVehicle)world.GetEntity(int.Parse(w[1]))).bag.AddItem(new ItemStack(ItemClass.GetItem(w[2]), int.Parse(w[3]))) ? "stored" : "storage full");
                break;
            case "assemble":
            {
                // The assemble screen with a vehicle's item open on it (its cosmetic slots); closed
                // without an id.
                LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
                if (w.Length < 2)
                {
                    ui.windowManager.Close(XUi.AssembleGroup);
                    Console.WriteLine("assemble screen closed");
                    break;
                }
                ui.windowManager.Open(XUi.AssembleGroup, true);
                XUiC_AssembleWindowGroup.GetWindowGroup(ui.xui).ItemStack = new ItemStack(((EntityVehicle)world.GetEntity(int.Parse(w[1]))).GetVehicle().itemValue, 1);
                HostLoop.Frame();
                Console.WriteLine(Cells(ui.xui));
                break;
            }
            case "slot":
            {
                // A part from the bag dropped on a cosmetic cell of the grid shown, or the cell's
                // part taken back into the bag ("empty").
                XUi xui = LocalPlayerUI.GetUIForPlayer(player).xui;
                if (!xui.playerUI.windowManager.IsWindowOpen(XUi.AssembleGroup))
                {
                    Console.WriteLine("the assemble screen is not open");
                    break;
                }
                XUiC_ItemCosmeticStack cell = ShownGrid(xui).GetChildById("cosmetic" + w[1]) as XUiC_ItemCosmeticStack;
                if (w[2] == "empty")
                {
                    ItemStack had = cell.ItemStack;
                    if (!had.IsEmpty() && cell.SwapItem(ItemStack.Empty))
                    {
                        player.bag.AddItem(had);
                    }
                }
                else
                {
                    ItemStack one = new ItemStack(ItemClass.GetItem(w[2]), 1);
                    if (player.bag.GetItemCount(one.itemValue) < 1)
                    {
                        Console.WriteLine("no " + w[2] + " in the bag");
                    }
                    else if (cell.SwapItem(one))
                    {
                        player.bag.DecItem(one.itemValue, 1);
                    }
                    else
                    {
                        Console.WriteLine("slot " + w[1] + " does not take " + w[2]);
                    }
                }
                HostLoop.Frame();
                Console.WriteLine(Cells(xui));
                break;
            }
            case "shift":
            {
                // A shift-click on a part in the bag: the open item takes it where the screen puts it.
                XUi xui = LocalPlayerUI.GetUIForPlayer(player).xui;
                ItemStack one = new ItemStack(ItemClass.GetItem(w[1]), 1);
                ItemStack rest;
                if (!xui.playerUI.windowManager.IsWindowOpen(XUi.AssembleGroup) || player.bag.GetItemCount(one.itemValue) < 1)
                {
                    Console.WriteLine("no open item or no " + w[1] + " in the bag");
                }
                else if (xui.AssembleItem.AddPartToItem(one, out rest))
                {
                    player.bag.DecItem(one.itemValue, 1);
                }
                else
                {
                    Console.WriteLine("the open item does not take " + w[1]);
                }
                HostLoop.Frame();
                Console.WriteLine(Cells(xui));
                break;
            }
            case "block":
            {
                Vector3i pos = new Vector3i(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]));
                if (w.Length == 4)
                {
                    BlockValue at = world.GetBlock(pos);
                    TileEntity dte = world.GetTileEntity(pos);
                    TEFeatureDoor door;
                    string state = dte != null && dte.TryGetSelfOrFeature(out door) ? (door.IsOpen() ? " open" : " shut") : "";
                    Console.WriteLine("block at " + pos + ": " + (at.Block != null ? at.Block.blockName + " damage " + at.damage + " of " + at.Block.MaxDamage : "?") + state);
                    break;
                }
                world.SetBlockRPC(pos, Block.GetBlockValue(w[4]));
                if (w.Length > 5 && w[5] == "owned")
                {
                    TileEntity te = world.GetTileEntity(pos);
                    TEFeatureLockable lockable;
                    if (te != null && te.TryGetSelfOrFeature(out lockable) && player != null)
                    {
                        lockable.SetOwner(GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(player.entityId).PrimaryId);
                    }
                }
                Console.WriteLine("block " + w[4] + " at " + pos);
                break;
            }
            case "explode":
            {
                // An explosion of an item's Explosion data, as a client's request reaches the server.
                ItemValue iv = ItemClass.GetItem(w[4]);
                Vector3 at = V(w, 1);
                GameManager.Instance.ExplosionServer(at, World.worldToBlockPos(at), Quaternion.Euler(0f, w.Length > 5 ? F(w[5]) : 0f, 0f), new ExplosionData(iv.ItemClass.Properties), player != null ? player.entityId : -1, 0f, false, iv);
                HostLoop.Frame();
                break;
            }
            case "join":
            {
                // A remote client connects: its player stands at the place.
                EntityPlayer other = (EntityPlayer)EntityFactory.CreateEntity(EntityClass.Add("player", typeof(EntityPlayer)), V(w, 1), Vector3.zero);
                world.SpawnEntityInWorld(other);
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                cm.Clients.Add(new ClientInfo { entityId = other.entityId, InternalId = GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(other.entityId).PrimaryId, playerName = "Player" + other.entityId });
                Console.WriteLine("client joined as player " + other.entityId + " at " + other.position);
                break;
            }
            case "receive":
                Receive(w);
                break;
            case "reach":
            {
                // The check an open window of the vehicle (its storage) makes each frame.
                EntityVehicle v = (EntityVehicle)world.GetEntity(int.Parse(w[1]));
                Console.WriteLine(v.CheckUIInteraction() ? "windows of " + v.entityId + " stay open" : "windows of " + v.entityId + " close: out of reach");
                break;
            }
            case "collider":
            {
                // A box collider of an object that stands at the world origin, on a layer, as the
                // game leaves the collider of a pooled tree: collider <name> <layer> <centre> <size>.
                GameObject stray = new GameObject(w[1]);
                stray.layer = int.Parse(w[2]);
                BoxCollider box = stray.AddComponent<BoxCollider>();
                box.center = V(w, 3);
                box.size = V(w, 6);
                Console.WriteLine("collider " + w[1] + " on layer " + stray.layer + " at " + box.center);
                break;
            }
            case "repair":
            {
                // The player's repair action on a vehicle: what it needs, then a repair by the amount.
                Vehicle rv = ((EntityVehicle)world.GetEntity(int.Parse(w[1]))).GetVehicle();
                int need = rv.GetRepairAmountNeeded();
                Console.WriteLine("repair needed " + need);
                if (need > 0)
                {
                    rv.RepairParts(int.Parse(w[2]), 0f);
                }
                HostLoop.Frame();
                break;
            }
            case "refuel":
            {
                // The player's refuel action on a vehicle: one of its fuel item from the bag per
                // unit of fuel missing.
                Vehicle fv = ((EntityVehicle)world.GetEntity(int.Parse(w[1]))).GetVehicle();
                string fuel = fv.GetFuelItem();
                ItemValue fi = ItemClass.GetItem(fuel);
                int use = Mathf.Min(player.bag.GetItemCount(fi), Mathf.CeilToInt(fv.GetMaxFuelLevel() - fv.GetFuelLevel()));
                if (use > 0)
                {
                    player.bag.DecItem(fi, use);
                    fv.AddFuel(use);
                }
                Console.WriteLine("refuel with " + fuel + ": " + use + " used, fuel " + fv.GetFuelLevel().ToString("0.00", CultureInfo.InvariantCulture) + " of " + fv.GetMaxFuelLevel().ToString("0.00", CultureInfo.InvariantCulture));
                break;
            }
            case "tp":
                player.SetPosition(V(w, 1));
                HostLoop.Frame();
                break;
            case "show":
            {
                Entity e = w.Length > 1 ? world.GetEntity(int.Parse(w[1])) : player;
                Console.WriteLine(Show(e));
                break;
            }
            case "camera":
                Console.WriteLine("camera " + player.playerCamera.transform.position + " rot " + player.playerCamera.transform.eulerAngles
                    + (player.playerCamera.HostReplacement != null ? " replacement shader " + player.playerCamera.HostReplacement.name : ""));
                break;
            case "time":
                // The console's set-time: the world time (1000 an hour, 24000 a day).
                world.worldTime = ulong.Parse(w[1]);
                Console.WriteLine("world time " + world.worldTime + (world.IsDaytime() ? ", day" : ", night"));
                break;
            case "fog":
                Console.WriteLine("fog " + RenderSettings.fogDensity.ToString("0.0000", CultureInfo.InvariantCulture) + ", drawn " + (Camera.main != null ? Camera.main.HostFogDrawn.ToString("0.0000", CultureInfo.InvariantCulture) : "-"));
                break;
            case "object":
            {
                GameObject go = GameObject.Find(w[1]);
                Console.WriteLine(go == null ? "no object " + w[1] : w[1] + ": " + string.Join(" ", go.GetComponents<Component>().Select(c => c.GetType().Name)));
                break;
            }
            case "cvar":
                // A custom variable of the local player's buffs, set first when a value is given.
                if (w.Length > 2)
                {
                    player.Buffs.SetCustomVar(w[1], F(w[2]));
                }
                Console.WriteLine("cvar " + w[1] + " = " + player.Buffs.GetCustomVar(w[1]).ToString("0.##", CultureInfo.InvariantCulture));
                break;
            case "destroy":
            {
                // Destroys the first active object of that name (a collider made with collider).
                GameObject go = GameObject.Find(w[1]);
                bool none = go == null;
                if (!none)
                {
                    UnityEngine.Object.Destroy(go);
                }
                HostLoop.Frame();
                Console.WriteLine(none ? "no object " + w[1] : "destroyed " + w[1]);
                break;
            }
            case "sounds":
            {
                // The sound sources of an entity (and of its physics body): clip, playing or not,
                // volume and pitch.
                Entity e = world.GetEntity(int.Parse(w[1]));
                List<AudioSource> all = new List<AudioSource>(e.GetComponentsInChildren<AudioSource>(true));
                if (e.PhysicsTransform != null && e.PhysicsTransform != e.transform)
                {
                    all.AddRange(e.PhysicsTransform.GetComponentsInChildren<AudioSource>(true));
                }
                foreach (AudioSource a in all)
                {
                    Console.WriteLine("sound " + a.name + " " + (a.clip != null ? a.clip.name : "-") + (a.isPlaying ? " playing" : " stopped") + " volume " + a.volume.ToString("0.00", CultureInfo.InvariantCulture) + " pitch " + a.pitch.ToString("0.00", CultureInfo.InvariantCulture));
                }
                break;
            }
            case "marker":
                LocalPlayerUI.primaryUI.xui.OnScreenIconsWindow.AddIcon(w[1], V(w, 2));
                Console.WriteLine("marker " + w[1] + " at " + V(w, 2));
                break;
            case "markers":
                foreach (XUiC_OnScreenIcons.OnScreenIcon icon in LocalPlayerUI.primaryUI.xui.OnScreenIconsWindow.screenIconList)
                {
                    Console.WriteLine("marker " + icon.Name + (icon.Transform.gameObject.activeSelf ? " shown at " + new Vector2(icon.Transform.localPosition.x, icon.Transform.localPosition.y) : " hidden"));
                }
                break;
            case "pose":
            {
                GameObject go = GameObject.Find(w[1]);
                Console.WriteLine(go == null ? "no object " + w[1] : w[1] + " local pos " + go.transform.localPosition + " rot " + go.transform.localRotation.eulerAngles);
                break;
            }
            case "lines":
            {
                // The lines drawn by the first active object of that name: each LineRenderer in
                // it and below, with its first and last points.
                GameObject go = GameObject.Find(w[1]);
                if (go == null)
                {
                    Console.WriteLine("no object " + w[1]);
                    break;
                }
                foreach (LineRenderer lr in go.GetComponentsInChildren<LineRenderer>())
                {
                    Console.WriteLine(w[1] + "/" + lr.name + ": " + lr.positionCount + " points " + lr.GetPosition(0) + " .. " + lr.GetPosition(lr.positionCount - 1));
                }
                // and each mesh drawn as lines (thin quads of two triangles each), with its quads
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
                {
                    if (mf.sharedMesh != null && mf.sharedMesh.triangles.Length > 0)
                    {
                        Console.WriteLine(w[1] + "/" + mf.name + ": mesh of " + mf.sharedMesh.triangles.Length / 6 + " quads, centre " + mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                    }
                }
                break;
            }
            case "lights":
            {
                // The lights of the first active object of that name: each Light in it and below
                // (inactive ones too, marked off), with its intensity.
                GameObject go = GameObject.Find(w[1]);
                if (go == null)
                {
                    Console.WriteLine("no object " + w[1]);
                    break;
                }
                foreach (Light l in go.GetComponentsInChildren<Light>(true))
                {
                    Console.WriteLine("light " + l.name + " " + l.type + " intensity " + l.intensity.ToString("0.00", CultureInfo.InvariantCulture) + (l.enabled && l.gameObject.activeInHierarchy ? " on" : " off"));
                }
                break;
            }
            case "materials":
                // Each renderer of an entity's model with its materials and their colours.
                foreach (Renderer r in world.GetEntity(int.Parse(w[1])).gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterials.Length > 0)
                    {
                        Console.WriteLine(r.name + (r.enabled ? "" : " (off)") + ": " + string.Join(", ", r.sharedMaterials.Select(m => m == null ? "none" : m.name + " #" + ColorUtility.ToHtmlStringRGB(m.color))));
                    }
                }
                break;
            case "recipes":
                // What the crafting window lists.
                Console.WriteLine("crafting window: " + string.Join(" ", CraftingManager.nonScrapableRecipes.Select(r => r.GetName() + (r.craftingArea != null ? "@" + r.craftingArea : ""))));
                break;
            case "screen":
                foreach (string s in GUI.Drawn)
                {
                    Console.WriteLine("| " + s);
                }
                break;
            case "options":
            {
                // The Options > Controls page: open (prints its tabs), bind <action> <key> (that key
                // pressed on the action's row), save (the page's save button), close.
                LocalPlayerUI ui = LocalPlayerUI.primaryUI;
                XUiC_OptionsControls page = ui.xui.GetChildByType<XUiC_OptionsControls>();
                string what = w.Length > 1 ? w[1] : "open";
                if (what == "open")
                {
                    ui.windowManager.Open(XUi.OptionsControlsGroup, true);
                    foreach (XUiC_TabSelectorTab tab in page.TabSelector.Tabs)
                    {
                        Console.WriteLine("tab " + tab.Caption + ": " + string.Join("; ", tab.GetChildControllers<XUiC_OptionsControlsBase.XUiC_BindingEntry>("").Where(r => r.Action != null).Select(r => r.ActionText + " = " + r.BindingText)));
                    }
                }
                else if (what == "bind")
                {
                    XUiC_OptionsControlsBase.XUiC_BindingEntry row = page.GetChildControllers<XUiC_OptionsControlsBase.XUiC_BindingEntry>("").FirstOrDefault(r => r.Action != null && r.Action.Name == w[2]);
                    Console.WriteLine(row != null && row.Rebind((InControl.Key)Enum.Parse(typeof(InControl.Key), w[3], true)) ? w[2] + " bound to " + row.BindingText : "no row for " + w[2]);
                }
                else if (what == "save")
                {
                    page.SaveChanges();
                }
                else if (what == "look")
                {
                    // The options' look-to-steer switch (EntityVehicle.isTurnTowardsLook): on, the
                    // chase camera keeps to the vehicle's heading; off, it swings after it.
                    EntityVehicle.isTurnTowardsLook = w[2] == "on";
                    Console.WriteLine("look-to-steer " + (EntityVehicle.isTurnTowardsLook ? "on" : "off"));
                }
                else
                {
                    ui.windowManager.Close(XUi.OptionsControlsGroup);
                }
                break;
            }
            case "console":
                SdtdConsole.Instance.ExecuteSync(_line.Substring(_line.IndexOf(' ') + 1));
                break;
            default:
                Console.WriteLine("unknown command " + w[0]);
                Help();
                break;
        }
    }

    // The cosmetic grid the assemble screen shows (the game's own or the add-on's beside it).
    static XUiC_ItemCosmeticStackGrid ShownGrid(XUi _xui)
    {
        return _xui.AssembleItem.AssembleWindow.GetChildControllers<XUiC_ItemCosmeticStackGrid>("").FirstOrDefault(g => g.ViewComponent.IsVisible);
    }

    // The shown grid's cells as its window binds them: slot, the texts of the cell's labels (each
    // {name} the cell's binding of that name) and part.
    static string Cells(XUi _xui)
    {
        XUiC_ItemCosmeticStackGrid grid = ShownGrid(_xui);
        if (grid == null || grid.CurrentItem == null || grid.CurrentItem.IsEmpty())
        {
            return "assemble screen: nothing open";
        }
        string s = "cosmetic slots of " + grid.CurrentItem.itemValue.ItemClass.Name + " (" + grid.ViewComponent.ID + "):";
        foreach (XUiC_ItemCosmeticStack c in grid.GetChildControllers<XUiC_ItemCosmeticStack>(""))
        {
            if (!c.ViewComponent.IsVisible)
            {
                continue;
            }
            string item = "";
            c.GetBindingValueInternal(ref item, "itemname");
            string labels = string.Join(" ", grid.CellLabels.Select(t => Regex.Replace(t, @"\{(\w+)\}", m =>
            {
                string v = "";
                c.GetBindingValueInternal(ref v, m.Groups[1].Value);
                return v;
            })));
            s += " " + c.SlotNumber + (labels.Length > 0 ? " " + labels : "") + ": " + (item.Length > 0 ? item : "empty") + ";";
        }
        return s;
    }

    // A package that a remote client sent reaches this host: receive <player id> <package type>
    // <Setup arguments> (a Vector3 is three numbers). It is made with the type's Setup, written
    // out and read back, then processed with that client as its sender.
    static void Receive(string[] _w)
    {
        ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
        ClientInfo sender = cm.Clients.FirstOrDefault(c => c.entityId == int.Parse(_w[1]));
        Type t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).FirstOrDefault(x => x.Name == _w[2] && typeof(NetPackage).IsAssignableFrom(x));
        if (sender == null || t == null)
        {
            Console.WriteLine(sender == null ? "no client with player " + _w[1] : "no package type " + _w[2]);
            return;
        }
        MethodInfo setup = t.GetMethod("Setup");
        List<object> args = new List<object>();
        int at = 3;
        foreach (ParameterInfo p in setup.GetParameters())
        {
            if (p.ParameterType == typeof(Vector3))
            {
                args.Add(V(_w, at));
                at += 3;
                continue;
            }
            args.Add(Convert.ChangeType(_w[at++], p.ParameterType, CultureInfo.InvariantCulture));
        }
        NetPackage package = (NetPackage)Activator.CreateInstance(t);
        setup.Invoke(package, args.ToArray());
        NetPackage copy = NetPackageManager.RoundTrip(package);
        copy.Sender = sender;
        copy.ProcessPackage(world, GameManager.Instance);
        HostLoop.Frame();
    }

    static void Key(string _name, bool _down)
    {
        if (_name.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase))
        {
            Input.HostMouseButton(int.Parse(_name.Substring(5)), _down);
            return;
        }
        Input.HostKey((KeyCode)Enum.Parse(typeof(KeyCode), _name, true), _down);
    }

    static string Show(Entity _e)
    {
        if (_e == null)
        {
            return "no such entity";
        }
        string s = _e.GetType().Name + " " + _e.entityId + " pos " + _e.position + " rot " + _e.rotation;
        EntityAlive alive = _e as EntityAlive;
        if (alive != null)
        {
            s += (alive.GetAttackTarget() != null ? " target " + alive.GetAttackTarget().entityId : "") + " health " + alive.Health;
            if (alive.Buffs != null && alive.Buffs.ActiveBuffs.Count > 0)
            {
                s += " buffs " + string.Join(",", alive.Buffs.ActiveBuffs.Keys);
            }
            Renderer[] body = _e.GetComponentsInChildren<Renderer>(true);
            if (body.Length > 0 && _e is EntityPlayer)
            {
                s += " body " + (body.Any(r => r.enabled) ? "shown" : "hidden");
            }
        }
        EntityVehicle v = _e as EntityVehicle;
        if (v != null)
        {
            s += " speed " + (v.vehicleRB != null ? v.vehicleRB.velocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture) : "-");
            s += " steer " + v.wheelDir.ToString("0.0", CultureInfo.InvariantCulture);
            s += " torque " + v.wheels.Sum(wh => wh.wheelC != null ? wh.wheelC.motorTorque : 0f).ToString("0", CultureInfo.InvariantCulture);
            if (v.vehicleRB != null)
            {
                s += " yaw " + (Vector3.Dot(v.vehicleRB.angularVelocity, v.vehicleRB.transform.up) * Mathf.Rad2Deg).ToString("0.00", CultureInfo.InvariantCulture);
            }
            s += " chase " + v.cameraAngle.ToString("0.00", CultureInfo.InvariantCulture);
            s += v.RBActive ? "" : " at rest";
        }
        if (_e.AttachedToEntity != null)
        {
            s += " in " + _e.AttachedToEntity.entityId;
        }
        return s;
    }
}
