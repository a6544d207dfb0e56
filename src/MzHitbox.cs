/*
 * Once a second, walks every entity and passes the physics transform of each vehicle whose class
 * is registered in MzCoreReg.Classes and not listed in Off to MzHitboxCore.TryRaise, at most once
 * per body. A vehicle whose physics transform changes is handled again. The result is logged once
 * per class: TryRaise's message, or the reason it returned null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    // ===== once a second: raises the hitbox of each registered vehicle body once, logged once per class =====
    public class MzHitbox : MonoBehaviour
    {
        /// <summary>
        /// Class names skipped even when registered.
        /// </summary>
        public static readonly HashSet<string> Off = new HashSet<string>();
        readonly Dictionary<int, Transform> done = new Dictionary<int, Transform>();
        readonly HashSet<string> told = new HashSet<string>();
        float next;

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null || w.Entities == null) return;
            try
            {
                foreach (Entity e in w.Entities.list)
                {
                    EntityVehicle v = e as EntityVehicle;
                    if (v == null || v.EntityClass == null) continue;
                    string c = v.EntityClass.entityClassName;
                    if (!MzCoreReg.Classes.Contains(c) || Off.Contains(c)) continue;
                    Transform t = v.PhysicsTransform;
                    if (t == null) continue;
                    Transform once;
                    // The same entity id with a new transform is treated as a new body.
                    if (done.TryGetValue(v.entityId, out once) && once == t) continue; // this body was already handled
                    // Recorded before TryRaise, so a body whose call throws is not retried every
                    // second.
                    done[v.entityId] = t;
                    string why;
                    string said = MzHitboxCore.TryRaise(t, c, out why);
                    if (told.Add(c)) Log.Out("[PellavioCore] hitbox " + c + ": " + (said ?? "left as it is (" + why + ")"));
                }
            }
            catch (System.Exception ex) { if (told.Add("err")) Log.Warning("[PellavioCore] hitbox: " + ex.Message); }
        }
    }
}
