/*
 * Adds two sets of remappable keys, one for ground vehicles and one for aircraft and drones, to
 * the options controls page, and saves them to a per-user file. Boot builds both sets once, loads
 * any saved keys, and then patches the controls page. A postfix fills the first free tab with both
 * sets. Other postfixes snapshot the bindings when the page opens, write the file on a confirm,
 * and restore the snapshot when the page closes. Gameplay code reads the public action fields,
 * Label and Down; these fall back to default keys when no binding exists.
 */
using HarmonyLib;
using InControl;
using Platform;
using System;
using System.IO;

namespace BriteNor
{
  /// <summary>
  /// Our remappable actions for Options > Controls, in our own groups and in
  /// the tab "Pellavio vehicles". The game's own actions and keys are not changed.
  /// The keys are saved in a file of their own, one line per action set.
  /// </summary>
  public static class MzKeys
  {
    static readonly PlayerActionData.ActionTab TabV =
        new PlayerActionData.ActionTab("Pellavio vehicles", 90);
    static readonly PlayerActionData.ActionTab TabA =
        new PlayerActionData.ActionTab("Pellavio aircraft", 91);
    static readonly PlayerActionData.ActionGroup GrpV =
        new PlayerActionData.ActionGroup("Pellavio vehicles", "Pellavio vehicles ", 900, TabV);
    static readonly PlayerActionData.ActionGroup GrpA =
        new PlayerActionData.ActionGroup("Pellavio aircraft: flying", "Pellavio aircraft: flying ", 910, TabA);
    static readonly PlayerActionData.ActionGroup GrpA2 =
        new PlayerActionData.ActionGroup("Pellavio aircraft: systems", "Pellavio aircraft: systems ", 911, TabA);

    /// <summary>
    /// Null until Boot succeeds, so callers such as Label and Down must cope with null actions.
    /// </summary>
    public static MzKeySet Veh;
    public static MzKeySet Air;
    /// <summary>
    /// ready means setup finished. tried is set before the risky part, so a Boot that throws is not
    /// retried and the default keys stay.
    /// </summary>
    static bool ready, tried;

    // what was bound when the options page opened (or was last confirmed),
    // put back when the page closes without a confirm.
    static string snapV, snapA;

    /// <summary>A key if the player gave one, otherwise the game's own.</summary>
    public static PlayerAction View, Seat, Lean, TurretAuto, TurretAmmo;
    public static PlayerAction GlFire, GlType, GlAuto;
    public static PlayerAction Fire, Climb, Sink, PitchUp, PitchDown,
        RollLeft, RollRight, Gear, Tilt, Gunner, Weapon, Load, Cargo, Crew,
        Eject, AirView, DroneLink, DroneDefend, EasyHeli;

    /// <summary>The text for the bind in an action: the player's key, or the default.</summary>
    public static string Label(PlayerAction a, string def)
    {
      // Any exception while reading the bindings falls back to the default text rather than
      // reaching the caller.
      try
      {
        if (a != null && a.Bindings.Count > 0 && !string.IsNullOrEmpty(a.Bindings[0].Name))
          return a.Bindings[0].Name;
      }
      catch { }
      return def;
    }

    /// <summary>
    /// Shorthand for one action definition; its act field is read back after the owning MzKeySet
    /// has been built.
    /// </summary>
    static MzKeySet.Def D(string id, string name, Key k, PlayerActionData.ActionGroup g)
    { return new MzKeySet.Def { id = id, name = name, key = k, grp = g }; }

    static string File_
    {
      get { return Path.Combine(GameIO.GetUserGameDataDir(), "BriteNor", "keys.txt"); }
    }

    public static void Boot()
    {
      // Returns on a dedicated server before tried is set, so every call there returns at this
      // line.
      if (ready || tried) return;
      if (GameManager.IsDedicatedServer) return;     // there is no controls page there
      tried = true;
      try
      {
        var veh = new[]
        {
          D("mzView", "Camera view", Key.L, GrpV),
          D("mzSeat", "Swap seat (hold: seat picker)", Key.R, GrpV),
          D("mzLean", "Lean out of the window", Key.V, GrpV),
          D("mzTurretAuto", "Turret auto defence on / off", Key.Z, GrpV),
          D("mzTurretAmmo", "Turret ammo type", Key.LeftAlt, GrpV),
          // the grenade launcher has its own bindable keys
          D("mzGlFire", "Grenade launcher: fire", Key.G, GrpV),
          D("mzGlType", "Grenade launcher: grenade type", Key.H, GrpV),
          D("mzGlAuto", "Grenade launcher: auto defence", Key.J, GrpV),
        };
        // Both sets are built through the one static pending field, so it must be set to each
        // array right before that array's MzKeySet is created.
        MzKeySet.pending = veh;
        Veh = new MzKeySet("mazriqvehicles", "Pellavio vehicles", veh);

        var air = new[]
        {
          D("mzAirFire", "Fire (left click also fires)", Key.Space, GrpA),
          D("mzAirClimb", "Climb (helicopter collective up)", Key.LeftShift, GrpA),
          D("mzAirSink", "Sink (helicopter collective down)", Key.LeftControl, GrpA),
          D("mzAirPitchUp", "Pitch up (helicopter: nose back)", Key.DownArrow, GrpA),
          D("mzAirPitchDown", "Pitch down (helicopter: nose forward)", Key.UpArrow, GrpA),
          D("mzAirRollLeft", "Roll left", Key.LeftArrow, GrpA),
          D("mzAirRollRight", "Roll right", Key.RightArrow, GrpA),
          D("mzAirEasy", "Easy helicopter controls on / off", Key.K, GrpA),
          D("mzAirEject", "Eject (hold)", Key.Z, GrpA),

          D("mzAirGear", "Landing gear", Key.G, GrpA2),
          D("mzAirTilt", "Tilt rotors (MV-22)", Key.J, GrpA2),
          D("mzAirGunner", "Gunner seat / thermal sight", Key.H, GrpA2),
          D("mzAirView", "Camera view", Key.L, GrpA2),
          D("mzAirWeapon", "Weapon select", Key.LeftAlt, GrpA2),
          D("mzAirLoad", "Load weapons", Key.R, GrpA2),
          D("mzAirCargo", "Cargo ramp and doors", Key.Period, GrpA2),
          D("mzAirCrew", "Crew doors", Key.Comma, GrpA2),
          D("mzDroneLink", "Drone tablet: link", Key.R, GrpA2),
          D("mzDroneDefend", "Drone tablet: auto defend", Key.LeftAlt, GrpA2),
        };
        MzKeySet.pending = air;
        Air = new MzKeySet("mazriqaircraft", "Pellavio aircraft", air);

        // These indexes must match the array order above. Inserting or reordering a definition
        // shifts every field after it.
        View = veh[0].act; Seat = veh[1].act; Lean = veh[2].act;
        TurretAuto = veh[3].act; TurretAmmo = veh[4].act;
        GlFire = veh[5].act; GlType = veh[6].act; GlAuto = veh[7].act;
        Fire = air[0].act; Climb = air[1].act; Sink = air[2].act;
        PitchUp = air[3].act; PitchDown = air[4].act;
        RollLeft = air[5].act; RollRight = air[6].act; EasyHeli = air[7].act;
        Eject = air[8].act; Gear = air[9].act; Tilt = air[10].act; Gunner = air[11].act;
        AirView = air[12].act; Weapon = air[13].act; Load = air[14].act; Cargo = air[15].act; Crew = air[16].act;
        DroneLink = air[17].act; DroneDefend = air[18].act;

        // Saved keys are loaded only after both sets and all fields exist, and before ready lets
        // the page postfixes act.
        Load_();
        ready = true;

        var h = new Harmony("pellavio.keys.Core");
        h.Patch(AccessTools.Method(typeof(XUiC_OptionsControls), "createControlsEntries"),
          postfix: new HarmonyMethod(typeof(MzKeys).GetMethod("TabsPost")));
        h.Patch(AccessTools.Method(typeof(XUiC_OptionsControlsBase), "afterChangesSaved"),
          postfix: new HarmonyMethod(typeof(MzKeys).GetMethod("SavedPost")));
        h.Patch(AccessTools.Method(typeof(XUiC_OptionsControlsBase), "OnOpen"),
          postfix: new HarmonyMethod(typeof(MzKeys).GetMethod("OpenPost")));
        h.Patch(AccessTools.Method(typeof(XUiC_OptionsControlsBase), "OnClose"),
          postfix: new HarmonyMethod(typeof(MzKeys).GetMethod("ClosePost")));
        Log.Out("[PellavioKeys] " + veh.Length + " vehicle and " + air.Length +
          " aircraft keys, changeable in Options > Controls (tab Pellavio vehicles); saved in " + File_);
      }
      catch (Exception e) { Log.Warning("[PellavioKeys] not set up, the default keys stay: " + e); }
    }

    static void Load_()
    {
      try
      {
        string file = File_;
        // Without a file, the defaults given in Boot stay bound.
        if (!File.Exists(file)) return;
        string[] l = File.ReadAllLines(file);
        // A file with fewer than two lines is ignored as a whole. Neither set is loaded from it,
        // not even the vehicle line.
        if (l.Length >= 2) { Veh.Load(l[0]); Air.Load(l[1]); Log.Out("[PellavioKeys] your keys loaded"); }
      }
      catch (Exception e) { Log.Warning("[PellavioKeys] keys file not read, defaults used: " + e.Message); }
    }

    public static void Save()
    {
      try
      {
        // The BriteNor folder is created on first save; WriteAllLines replaces the whole file each
        // time.
        Directory.CreateDirectory(Path.GetDirectoryName(File_));
        File.WriteAllLines(File_, new[] { Veh.Save(), Air.Save() });
        Log.Out("[PellavioKeys] keys saved");
      }
      catch (Exception e) { Log.Warning("[PellavioKeys] keys not saved: " + e.Message); }
    }

    /// <summary>
    /// Tells the option page which keys already move our vehicles,
    /// so the conflict check also sees the game's own vehicle keys.
    /// </summary>
    static void Conflicts()
    {
      try
      {
        PlayerActionsVehicle drive = PlatformManager.NativePlatform.Input.PrimaryPlayer.VehicleActions;
        // Runs once: after UserData is set it is no longer null. Both sets get conflict data built
        // from the game's own vehicle actions, so a key clash with them is reported on either tab.
        if (drive != null && Veh.UserData == null)
        {
          Veh.UserData = new PlayerActionData.ActionSetUserData(drive);
          Air.UserData = new PlayerActionData.ActionSetUserData(drive);
        }
      }
      catch { }
    }

    /// <summary>
    /// After the game's own tabs, fill the Pellavio vehicles tab.
    /// </summary>
    public static void TabsPost(XUiC_OptionsControls __instance)
    {
      if (!ready) return;
      try
      {
        Conflicts();
        // Tab 0 is never checked or filled; the scan starts at tab 1.
        XUiC_TabSelector ts = __instance.TabSelector;
        // a fixed set of rows, filled page by page from index 0, so our page is the
        // one after the last page the game filled.
        int after = 0;
        for (int t = 1; t < ts.Tabs.Length; t++)
        {
          XUiC_OptionsControlsBase.XUiC_BindingEntry[] l =
              ts.GetTab(t).GetChildControllers<XUiC_OptionsControlsBase.XUiC_BindingEntry>("");
          // A tab with no binding rows, or whose rows all have a null Action, ends the scan. after
          // then holds the last tab the game filled. For example, if tabs 1 and 2 have actions and
          // tab 3 does not, after is 2 and tab 3 gets our keys. If tab 1 is already empty, after
          // stays 0 and tab 1 is used.
          if (l.Length == 0) break;
          bool any = false;
          foreach (XUiC_OptionsControlsBase.XUiC_BindingEntry e in l) if (e.Action != null) { any = true; break; }
          if (!any) break;      // this page is empty
          after = t;
        }
        // Both sets go onto the one tab, vehicles first.
        Fill(ts, after + 1, "Pellavio vehicles", Veh, Air);
      }
      catch (Exception e) { Log.Warning("[PellavioKeys] tabs: " + e.Message); }
    }

    static void Fill(XUiC_TabSelector ts, int idx, string caption, params MzKeySet[] sets)
    {
      XUiC_TabSelectorTab tab = ts.GetTab(idx);
      ts.SetTabCaption(idx, caption);
      // The tab has a fixed number of rows; each action and each blank separator uses one.
      XUiC_OptionsControlsBase.XUiC_BindingEntry[] rows = tab.GetChildControllers<XUiC_OptionsControlsBase.XUiC_BindingEntry>("");
      int n = 0;
      // A blank row between action groups, as in the game's own blocks.
      PlayerActionData.ActionGroup last = null;
      // last carries over between sets, so the switch from the vehicle group to the first aircraft
      // group also gets a blank row.
      MzKeySet set;
      for (int set_i = 0; set_i < sets.Length; set_i++)
      {
        set = sets[set_i];
        foreach (PlayerAction a in set.Actions)
        {
          PlayerActionData.ActionGroup grp = ((PlayerActionData.ActionUserData)a.UserData).actionGroup;
          // A group change costs a row. With 8 vehicle actions, 9 flying and 10 systems actions,
          // the tab needs 8 + 1 + 9 + 1 + 10 = 29 rows. Any actions beyond the last row are only
          // logged.
          if (last != null && grp != last && n < rows.Length) { rows[n].Action = null; n++; }
          last = grp;
          if (n < rows.Length) { rows[n].Action = a; n++; }
          else Log.Warning("[PellavioKeys] no row left for " + a.Name);
        }
      }
    }

    /// <summary>After a confirm: save, and remember what is now the file.</summary>
    public static void SavedPost()
    {
      if (!ready) return;
      Save();
      // After a confirm the snapshot equals the saved state, so the restore in ClosePost on the
      // following close changes nothing.
      snapV = Veh.Save();
      snapA = Air.Save();
    }

    /// <summary>
    /// When the options page opens: snapshot what is bound now.
    /// </summary>
    public static void OpenPost()
    {
      if (!ready) return;
      snapV = Veh.Save();
      snapA = Air.Save();
    }

    /// <summary>
    /// When the options page closes, put back the snapshot, so changes that
    /// were not confirmed are dropped.
    /// </summary>
    public static void ClosePost()
    {
      // snapV is null until the page has opened once, so no restore happens before any snapshot
      // exists.
      if (!ready || snapV == null) return;
      // snapA is restored alongside snapV, since OpenPost and SavedPost always set both together.
      try { Veh.Load(snapV); Air.Load(snapA); }
      catch { }
    }

    /// <summary>
    /// The game's own vehicle move actions, read only.
    /// </summary>
    public static PlayerAction GameFwd
    {
      // Any missing link in the chain throws and yields null, so callers must handle a null
      // action.
      get { try { return PlatformManager.NativePlatform.Input.PrimaryPlayer.VehicleActions.MoveForward; } catch { return null; } }
    }
    public static PlayerAction GameBack
    {
      get { try { return PlatformManager.NativePlatform.Input.PrimaryPlayer.VehicleActions.MoveBack; } catch { return null; } }
    }
    public static PlayerAction GameLeft
    {
      get { try { return PlatformManager.NativePlatform.Input.PrimaryPlayer.VehicleActions.MoveLeft; } catch { return null; } }
    }
    public static PlayerAction GameRight
    {
      get { try { return PlatformManager.NativePlatform.Input.PrimaryPlayer.VehicleActions.MoveRight; } catch { return null; } }
    }

    /// <summary>
    /// True when the key was pressed this frame. If the config key is the
    /// default, the remappable action's WasPressed is used instead.
    /// </summary>
    public static bool Down(UnityEngine.KeyCode cfg, UnityEngine.KeyCode def, PlayerAction a)
    {
      // A config key that differs from the default wins and is read as a raw key. For example, cfg
      // K with def L reads GetKeyDown(K), while cfg L with def L uses the remappable action. A
      // null action also falls back to the raw key.
      if (cfg != def || a == null) return UnityEngine.Input.GetKeyDown(cfg);
      return a.WasPressed;
    }
  }
}
