/*
 * Coroutine that waits two frames after a seat swap, then gives the player that seat's hand and
 * foot IK targets again if still attached to that vehicle in that seat; errors are only logged.
 */
using System.Collections;
using UnityEngine;

namespace BriteNor
{
    // After a seat swap the player is given the new seat's hand and foot IK targets again,
    // two frames later, as long as the player still sits in that seat.
    public static class MzSeatIk
    {
        public static IEnumerator Again(EntityPlayerLocal p, EntityVehicle v, int seat)
        {
            yield return null;
            yield return null;
            try
            {
                if (p != null && v != null && p.AttachedToEntity == v && v.FindAttachSlot(p) == seat)
                {
                    // Targets are null when there is no Vehicle, and the log then counts 0.
                    var t = v.GetVehicle() != null ? v.GetVehicle().GetIKTargets(seat) : null;
                    p.SetIKTargets(t);
                    Log.Out("PellavioHud:Core seat " + (seat + 1) + " of " + v.EntityClass.entityClassName + ": hand and foot points given again after the swap (" + (t != null ? t.Count : 0) + ")");
                }
            }
            catch (System.Exception e) { Log.Warning("PellavioHud:Core seat swap: hand points: " + e.Message); }
        }
    }
}
