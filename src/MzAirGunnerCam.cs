/*
 * Places the camera for the local plane gunner each frame, after the game and MzCam have placed
 * it. It reads what MzAirPlanes.GunnerTick published this frame: view 0 (helmet sight) puts the
 * camera at the seat's sight point, or at the eye point on a plane without one; view 1 (seat) at
 * the eye point; view 2 (outside) gunOutBack behind and gunOutUp above the plane, both turned by
 * the gunner's look. Every view looks along GunnerLook. Where the camera went becomes GunnerEye,
 * the start of the next aim ray. While the thermal picture is on, the camera draws with
 * MzAirThermal's shader; leaving the seat, or switching thermal off, puts the camera's own look
 * back and forgets the eye.
 */
using System;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Runs after MzCam (32100) and before MzIcons (32700), which places its markers from the
    /// final camera.
    /// </summary>
    [DefaultExecutionOrder(32120)]
    public class MzAirGunnerCam : MonoBehaviour
    {
        /// <summary>
        /// The camera given the thermal look, kept so exactly that one is put back.
        /// </summary>
        Camera hot;

        void LateUpdate()
        {
            MzAirPlanes.Plane p = MzAirPlanes.GunnerPlane;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = w != null ? w.GetPrimaryPlayer() : null;
            if (!MzAirPlanes.GunnerOn || p == null || p.e == null || player == null)
            {
                Off();
                return;
            }
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            if (cam == null)
            {
                return;
            }
            // The frame of the station points, the sight point and the eye point, as in
            // MzAirPlanes: the Body's parent, else the physics transform, else the entity.
            Transform model = p.body != null && p.body.parent != null ? p.body.parent
                : p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform;
            Quaternion look = MzAirPlanes.GunnerLook;
            Vector3 at;
            if (MzAirPlanes.GunnerView == 2)
            {
                at = model.position + look * new Vector3(0f, p.gunOutUp, -p.gunOutBack);
            }
            else if (MzAirPlanes.GunnerView == 0 && p.gunSightSet)
            {
                at = model.TransformPoint(p.gunSight);
            }
            else
            {
                at = model.TransformPoint(p.gunEye);
            }
            cam.transform.position = at;
            cam.transform.rotation = look;
            MzAirPlanes.GunnerEye = at;
            MzAirPlanes.GunnerEyeSet = true;
            if (MzAirPlanes.Thermal && MzAirThermal.Ready())
            {
                if (hot != cam)
                {
                    Cool();
                    cam.SetReplacementShader(MzAirThermal.Look, "");
                    hot = cam;
                }
            }
            else
            {
                Cool();
            }
        }

        /// <summary>
        /// Out of the gunner seat: the eye is forgotten, so a later seating in the same plane does
        /// not aim from where the plane used to be, and the thermal look is taken off.
        /// </summary>
        void Off()
        {
            MzAirPlanes.GunnerEyeSet = false;
            Cool();
        }

        void Cool()
        {
            if (hot != null)
            {
                hot.ResetReplacementShader();
            }
            hot = null;
        }

        void OnDestroy()
        {
            Cool();
        }
    }
}
