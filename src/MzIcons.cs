/*
 * Runs late in the frame, after the camera scripts, while the local player rides the vehicle MzCam
 * reports. Each live marker in the on-screen icons window is updated again from the final camera's
 * direction and the player's position. The first successful pass for each vehicle is logged once,
 * and the first exception is logged once, after which errors stay silent.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace BriteNor
{
    // On-screen markers while riding: after the cameras have moved for the frame (LateUpdate),
    // every live marker of the on-screen icons window is placed again from the final camera.
    [DefaultExecutionOrder(32700)]
    public class MzIcons : MonoBehaviour
    {
        bool err;
        EntityVehicle logged;
        void LateUpdate()
        {
            EntityVehicle veh = MzCam.RideVeh;
            // Resetting logged lets the next ride log again, even in the same vehicle.
            if (veh == null) { logged = null; return; }
            try
            {
                if (!XUiC_OnScreenIcons.ShowIcons) return;
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                EntityPlayerLocal lp = world != null ? world.GetPrimaryPlayer() : null;
                // Placement is skipped unless this local player is the one attached to that
                // vehicle.
                if (lp == null || lp.AttachedToEntity != veh) return;
                // Falls back to Camera.main when the player camera is missing.
                Camera cam = lp.playerCamera != null ? lp.playerCamera : Camera.main;
                if (cam == null) return;
                LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(lp);
                XUi xui = ui != null ? ui.xui : null;
                XUiC_OnScreenIcons win = xui != null ? xui.OnScreenIconsWindow : null;
                if (win == null || win.screenIconList == null || win.screenIconList.Count == 0
                    || win.ViewComponent == null) return;
                // Half the view component's size, negated. Example: a 1920 by 1080 view gives
                // (-960, -540, 0).
                Vector3 viewportDims = new Vector3(
                    -win.ViewComponent.Size.x * 0.5f, -win.ViewComponent.Size.y * 0.5f, 0f);
                Vector3 camForward = cam.transform.forward;
                Vector3 playerPos = lp.GetPosition();
                // Passed by ref, so each marker's Update can advance the shared sort order.
                int sortOrder = 300;
                for (int i = win.screenIconList.Count - 1; i >= 0; i--)
                {
                    XUiC_OnScreenIcons.OnScreenIcon osi = win.screenIconList[i];
                    // Markers queued for unload are left alone.
                    if (osi == null || osi.ReadyForUnload) continue;
                    osi.Update(viewportDims, playerPos, camForward, xui, ref sortOrder);
                }
                // Logs only when the ridden vehicle differs from the last one logged.
                if (!ReferenceEquals(logged, veh))
                {
                    logged = veh;
                    Log.Out("[PellavioCam:Core] on-screen markers placed from the final camera ("
                        + win.screenIconList.Count + " markers, " + veh.EntityClass.entityClassName + ")");
                }
            }
            catch (Exception ex)
            {
                // err is never reset, so only the first failure is reported.
                if (!err) { err = true; Log.Warning("[PellavioCam:Core] marker placement off: " + ex.Message); }
            }
        }
    }
}
