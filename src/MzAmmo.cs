/*
 * Converts old ammunition items into their replacements in the local player's backpack and
 * toolbelt. Boot creates one persistent MzAmmo object, on clients only. Its Update runs every two
 * seconds and resolves the item types from Pairs once a player exists. It then swaps the item of
 * every matching stack to the new type, keeping the stack's count.
 */
using System;
using UnityEngine;

namespace BriteNor {
    public class MzAmmo : MonoBehaviour {
        /// <summary>
        /// Each row holds the old item name, the new item name and the log text for that
        /// conversion.
        /// </summary>
        static readonly string[,] Pairs = {
            {"mzBW50cal", "mzAmmo50BMG", "old Bulwark .50 rounds turned into 12.7 mm (.50 BMG) rounds"},
            {"mzBW120HEAT", "mzAmmo120HEAT", "old Bulwark 120 mm HEAT rounds turned into the shared 120 mm HEAT-MP-T"}
        };
        static bool booted;
        public static void Boot() {
            if (booted || GameManager.IsDedicatedServer) {
                return;
            }
            booted = true;
            var go = new GameObject("PellavioAmmo");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MzAmmo>();
        }
        /// <summary>
        /// Resolved item types for each Pairs row. oldT holds -1 when either item is missing or has
        /// type 0, which disables that row.
        /// </summary>
        int[] oldT;
        int[] newT;
        /// <summary>
        /// Shared cap on log lines. Conversion messages stop after 20, and the same count also
        /// feeds the cap of 25 on warnings.
        /// </summary>
        static int told;
        float next;
        bool looked;
        void Update() {
            if (Time.time < next) {
                return;
            }
            next = Time.time + 2f;
            try {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world == null) {
                    return;
                }
                EntityPlayerLocal pl = world.GetPrimaryPlayer();
                if (pl == null) {
                    return;
                }
                if (!looked) {
                    looked = true;
                    int n = Pairs.GetLength(0);
                    oldT = new int[n];
                    newT = new int[n];
                    for (int i = 0; i < n; i++) {
                        ItemValue o = ItemClass.GetItem(Pairs[i, 0], true);
                        ItemValue q = ItemClass.GetItem(Pairs[i, 1], true);
                        oldT[i] = o != null && q != null && o.type != 0 && q.type != 0 ? o.type : -1;
                        newT[i] = q != null ? q.type : -1;
                    }
                }
                for (int k = 0; k < oldT.Length; k++) {
                    int oldType = oldT[k];
                    int newType = newT[k];
                    if (oldType < 0) {
                        continue;
                    }
                    int moved = 0;
                    if (pl.bag != null) {
                        // The lambda adds to moved, so the logged total covers both bag and
                        // toolbelt. The bag is notified once, and only if something changed.
                        pl.bag.PerformActionOnSlots(s => {
                            if (s != null && s.itemValue != null && s.itemValue.type == oldType && s.count > 0) {
                                moved += s.count;
                                s.itemValue = new ItemValue(newType);
                            }
                        });
                        if (moved > 0) {
                            pl.bag.onBackpackChanged();
                        }
                    }
                    if (pl.inventory != null) {
                        // idx is advanced for every visited slot, so OnSlotChanged receives the
                        // position of the changed slot in visit order.
                        int idx = 0;
                        pl.inventory.PerformActionOnSlots(s => {
                            if (s != null && s.itemValue != null && s.itemValue.type == oldType && s.count > 0) {
                                moved += s.count;
                                s.itemValue = new ItemValue(newType);
                                pl.inventory.OnSlotChanged(idx);
                            }
                            idx++;
                        });
                    }
                    if (moved > 0 && told < 20) {
                        told++;
                        Log.Out("[PellavioAmmo] " + moved + " " + Pairs[k, 2]);
                    }
                }
            } catch (Exception e) {
                if (told < 25) {
                    told++;
                    Log.Warning("[PellavioAmmo] " + e.Message);
                }
            }
        }
    }
}
