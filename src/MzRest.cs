/*
 * Each frame, after most other scripts have run, finds the local player's vehicle and seat and
 * keeps only listed vehicle classes and seats past slot 0. Seats whose part defines hand IK
 * targets are skipped. For the rest, it builds one MzGripCore per vehicle, player and seat
 * combination and then calls StepRest every frame with a side sign. All state is reset whenever
 * the vehicle, player or seat changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// The high order makes LateUpdate run after scripts with lower order, so the rest pose is
    /// written over the game's own pose each frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class MzRest : MonoBehaviour
    {
        /// <summary>
        /// Allowed vehicle class names; while this set is empty the component never acts.
        /// </summary>
        public HashSet<string> classes = new HashSet<string>();
        private EntityVehicle veh;
        private EntityPlayerLocal ply;
        private int seat = -1;
        private int ikSeat = -1;
        private MzGripCore core;
        private bool ready, failed;
        private float since, nextLog, door;
        private int logs;

        private EntityVehicle ikVeh;
        /// <summary>
        /// ikVeh, ikSeat and ikOwn cache the hand-target check, so the seat part is scanned only
        /// when the vehicle or seat changes.
        /// </summary>
        private bool ikOwn;

        private void LateUpdate()
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal pl = world != null ? world.GetPrimaryPlayer() : null;
            EntityVehicle v = pl != null ? pl.AttachedToEntity as EntityVehicle : null;
            int s = v != null ? v.FindAttachSlot(pl) : -1;
            // FindAttachSlot gives -1 when the player is not found, so the s < 1 test also drops
            // that case along with slot 0.
            if (v != null && (v.EntityClass == null || !classes.Contains(v.EntityClass.entityClassName) ||
                    v.EntityClass.entityClassName.Contains("F117") || s < 1))
                v = null;

            if (v != null)
            {
                if (v != ikVeh || s != ikSeat)
                {
                    ikVeh = v; ikSeat = s; ikOwn = false;
                    // Any exception leaves ikOwn false, so the rest pose is still applied.
                    try
                    {
                        Vehicle vh = v.GetVehicle();
                        VehiclePart part = vh != null ? vh.FindPart("seat" + s) : null;
                        if (part != null && part.ikTargets != null)
                        {
                            foreach (IKController.Target tg in part.ikTargets)
                                if (tg.avatarGoal == AvatarIKGoal.LeftHand || tg.avatarGoal == AvatarIKGoal.RightHand)
                                    ikOwn = true;
                        }
                    }
                    catch { }
                    if (ikOwn) Log.Out("[PellavioRest:Core] " + v.EntityClass.entityClassName + " seat " + (s + 1) +
                        ": the seat has its own hand points, the rest pose is not used");
                }
                if (ikOwn) v = null;
            }
            else { ikVeh = null; ikSeat = -1; }

            if (v != veh || pl != ply || s != seat)
            {
                veh = v; ply = pl; seat = s;
                ready = false; failed = false;
                since = Time.time; logs = 0;
                core = null;
            }
            // failed holds until the combination changes, so a failed setup is retried only after
            // that.
            if (veh == null || failed) return;

            if (!ready)
            {
                // A new combination waits 0.5 seconds before setup.
                if (Time.time - since < 0.5f) return;       // give the game's own pose a head start
                Transform back = veh.transform.Find("M") ?? veh.transform;
                // A negative dot means the model faces more than 90 degrees away from the
                // vehicle's forward.
                if (ply.ModelTransform != null && Vector3.Dot(ply.ModelTransform.forward, back.forward) < 0f)
                {
                    // the model faces the rear: face the bones backwards
                    Transform alt = back.Find("MzRestBack");
                    // An existing child is reused, so re-entering the seat adds no duplicates.
                    if (alt == null)
                    {
                        alt = new GameObject("MzRestBack").transform;
                        alt.SetParent(back, false);
                        alt.localPosition = Vector3.zero;
                        alt.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    }
                    back = alt;
                }
                core = new MzGripCore { root = ply.transform, M = back, cls = veh.EntityClass.entityClassName +
                    " seat " + (seat + 1) + (back.name == "MzRestBack" ? " (facing the rear)" : "") };
                ready = core.InitRest();
                if (!ready)
                {
                    failed = true;
                    Log.Out("[PellavioRest:Core] " + core.cls + ": arm / leg bones not found, the game's pose is kept");
                    return;
                }
                // The sign tells which side of back the player sits on; an offset of 0.3 along
                // back.right gives 1, and -0.3 gives -1.
                door = Vector3.Dot(ply.transform.position - back.position, back.right) >= 0f ? 1f : -1f;
            }
            core.StepRest(door);
            // nextLog is not reset on a change, so each combination logs at most 6 lines, at least
            // 10 seconds apart.
            if (Time.time >= nextLog && logs < 6)
            {
                nextLog = Time.time + 10f;
                logs++;
                Log.Out("[PellavioRest:Core] " + core.RestLine());
            }
        }
    }
}
