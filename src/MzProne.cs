/*
 * Applies the prone pose each LateUpdate from a MonoBehaviour. It finds the local player's vehicle
 * and keeps it only if the vehicle's class has a prone line and the player sits in attach slot 0.
 * The pose work goes to an MzProneCore that is built on first use for that vehicle and player. A
 * change of vehicle or player throws the core away, so the next frame parses and binds a new one.
 * The class table is static and shared, and it is loaded the first time the player is seen in a
 * vehicle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BriteNor
{
    // The prone driving pose (prone.<entityClass> in each pack's PellavioVehicle.txt): while the
    // local player drives a listed vehicle class, his body is posed from that line's targets
    // every LateUpdate.
    //
    // No pack is named here: the classes come out of each pack's own file and only in that pack's
    // loaded folder, so an unloaded pack costs nothing and a loaded one is driven by its own config.
    [DefaultExecutionOrder(-100)]
    public class MzProne : MonoBehaviour
    {
        /// <summary>
        /// Maps a class name to its raw prone line. Keys are case-sensitive, and a later mod or
        /// later line overwrites an earlier one for the same class.
        /// </summary>
        private static readonly Dictionary<string, string> cfg = new Dictionary<string, string>();
        /// <summary>
        /// read is set at the start of Read, so the table loads once even if it comes out empty;
        /// calling Read again reloads it.
        /// </summary>
        private static bool read;

        private EntityVehicle veh;
        private EntityPlayerLocal ply;
        private MzProneCore core;
        /// <summary>
        /// failed stops retries for the current vehicle and player after a bad line or missing
        /// bones, until either of them changes.
        /// </summary>
        private bool failed;
        /// <summary>
        /// These throttle the pose log: logs &lt; 1 allows one report per vehicle and player, and
        /// nextLog spaces reports 10 s apart.
        /// </summary>
        private float nextLog;
        private int logs;

        public static void Read()
        {
            cfg.Clear();
            read = true;
            foreach (Mod mod in ModManager.GetLoadedMods())
            {
                // Each mod has its own try, so one unreadable file is logged and the other mods
                // still load.
                try
                {
                    if (mod == null || string.IsNullOrEmpty(mod.Path))
                    {
                        continue;
                    }
                    string f = Path.Combine(mod.Path, "PellavioVehicle.txt");
                    if (!File.Exists(f))
                    {
                        continue;
                    }
                    string[] lines = File.ReadAllLines(f);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // eq <= 0 skips lines with no '=' and lines that start with it.
                        int eq = lines[i].IndexOf('=');
                        if (eq <= 0)
                        {
                            continue;
                        }
                        string key = lines[i].Substring(0, eq).Trim();
                        if (!key.StartsWith("prone."))
                        {
                            continue;
                        }
                        // The text after "prone." becomes the key, so "prone.abc = ..." is stored
                        // under "abc" with the trimmed value.
                        cfg[key.Substring(6)] = lines[i].Substring(eq + 1).Trim();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[PellavioProne] " + (mod != null ? mod.Name : "?") + ": " + ex.Message);
                }
            }
            if (cfg.Count > 0)
            {
                Log.Out("[PellavioProne] prone driving pose for " + string.Join(", ", new List<string>(cfg.Keys).ToArray()));
            }
        }

        private void LateUpdate()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = p != null ? p.AttachedToEntity as EntityVehicle : null;
            if (v != null && !read)
            {
                Read();
            }
            string line = null;
            // The vehicle is treated as absent when it has no class, its class is unlisted, or the
            // player is not in attach slot 0. line holds the prone string only when the vehicle is
            // kept.
            if (v != null && (v.EntityClass == null || !cfg.TryGetValue(v.EntityClass.entityClassName, out line) || v.FindAttachSlot(p) != 0))
            {
                v = null;
            }
            // Any change of vehicle or player, including leaving the vehicle, clears the core and
            // the failure flag so the next pairing starts fresh.
            if (v != veh || p != ply)
            {
                veh = v;
                ply = p;
                core = null;
                failed = false;
                logs = 0;
            }
            if (veh == null || failed)
            {
                return;
            }
            if (core == null)
            {
                core = new MzProneCore();
                core.root = ply.transform;
                // Falls back to the vehicle's own transform when it has no child named M.
                core.M = veh.transform.Find("M") ?? veh.transform;
                if (!MzProneCore.Parse(line, core) || !core.Init())
                {
                    failed = true;
                    Log.Out("[PellavioProne] " + veh.EntityClass.entityClassName + ": prone line not read or body bones not found, the seat pose is kept");
                    return;
                }
            }
            core.Step();
            // nextLog is not reset on a change, so a new pairing within 10 s of the last report
            // waits until that time before logging its one line.
            if (Time.time >= nextLog && logs < 1)
            {
                nextLog = Time.time + 10f;
                logs++;
                Log.Out("[PellavioProne] " + veh.EntityClass.entityClassName + " " + core.LogLine());
            }
        }
    }
}
