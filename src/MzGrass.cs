/*
 * Keeps grass out of the vehicles on clients. Boot adds one MzGrass to the core object (not on a
 * dedicated server). Twice a second, while the local player rides one of the registered vehicle
 * classes, Update takes the box around the vehicle's solid colliders (wheels included), finds the
 * grass blocks inside it (non-terrain blocks whose name holds "grass"), and flattens them through
 * the world's SetBlocksRPC, so no blades stand up through the floor or the cabin. With the debug
 * switch on it logs how many it flattened.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    public class MzGrass : MonoBehaviour
    {
        public static void Boot(GameObject host)
        {
            if (host == null || GameManager.IsDedicatedServer || host.GetComponent<MzGrass>() != null)
            {
                return;
            }
            host.AddComponent<MzGrass>();
        }

        float next;
        /// <summary>
        /// Warnings are capped at three, so a failure that repeats every half second stays quiet.
        /// </summary>
        int told;

        void Update()
        {
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 0.5f;
            try
            {
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                EntityPlayerLocal me = w != null ? w.GetPrimaryPlayer() : null;
                EntityVehicle v = me != null ? me.AttachedToEntity as EntityVehicle : null;
                if (v == null || v.EntityClass == null || !MzCoreReg.Classes.Contains(v.EntityClass.entityClassName))
                {
                    return;
                }
                Transform root = v.PhysicsTransform != null ? v.PhysicsTransform : v.transform;
                Bounds box = new Bounds();
                bool any = false;
                foreach (Collider c in root.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger)
                    {
                        continue;
                    }
                    Bounds cb = c.bounds;
                    if (!any)
                    {
                        box = cb;
                        any = true;
                    }
                    box.Encapsulate(cb.min);
                    box.Encapsulate(cb.max);
                }
                if (!any)
                {
                    return;
                }
                // Collider bounds are scene points; blocks are addressed in world points.
                Vector3i lo = World.worldToBlockPos(box.min + Origin.position);
                Vector3i hi = World.worldToBlockPos(box.max + Origin.position);
                List<BlockChangeInfo> changes = null;
                for (int x = lo.x; x <= hi.x; x++)
                {
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        for (int y = lo.y; y <= hi.y; y++)
                        {
                            Vector3i p = new Vector3i(x, y, z);
                            BlockValue bv = w.GetBlock(p);
                            if (bv.isair || bv.isTerrain || bv.ischild)
                            {
                                continue;
                            }
                            Block b = bv.Block;
                            if (b == null || b.GetBlockName().IndexOf("grass", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            if (changes == null)
                            {
                                changes = new List<BlockChangeInfo>();
                            }
                            changes.Add(new BlockChangeInfo(p, BlockValue.Air, true));
                        }
                    }
                }
                if (changes == null)
                {
                    return;
                }
                GameManager.Instance.SetBlocksRPC(changes, null);
                // Driving through a meadow flattens some every half second, so the line is a
                // debug one.
                if (MzDbg.On) Log.Out("[PellavioCore] grass: " + changes.Count + " grass block(s) flattened under " + v.EntityClass.entityClassName + " " + v.entityId);
            }
            catch (Exception e)
            {
                if (told++ < 3)
                {
                    Log.Warning("[PellavioCore] grass: " + e.Message);
                }
            }
        }
    }
}
