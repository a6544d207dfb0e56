/*
 * Mod entry point: registers this mod and runs vehicle discovery, then starts the shared services
 * on every host, including dedicated servers. Off dedicated servers it then builds one persistent
 * PellavioCam_Core object that carries the client-side components. MzCam and MzLean share the full
 * set of discovered classes, while the HUD-style components share the HUD class set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // Unified boot: starts the shared services, then builds the client-side PellavioCam_Core controller.
    public class MzCamInit : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            // Self must be set before Discover runs.
            MzCoreReg.Self = _modInstance;
            MzCoreReg.Discover();
            MzDiag.Start(_modInstance);
            MzGuard.Start();
            MzSteer.Start();
            MzMechBench.Boot();
            MzDischarger.Boot();
            MzArmor.Boot();
            MzHornDoors.Boot();
            MzEvCharge.Boot();
            MzAmmoAware.Boot();
            MzPaint.Boot();
            MzExit.Boot();
            MzAmmo.Boot();
            MzRam.Boot();
            MzAirInit.Boot(_modInstance);
            // Everything above also runs on a dedicated server. Everything below is client-only.
            if (GameManager.IsDedicatedServer) return;
            HashSet<string> classes = MzCoreReg.Classes;
            var go = new GameObject("PellavioCam_Core");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MzCam>().classes = classes;
            go.AddComponent<MzIcons>();
            go.AddComponent<MzLean>().classes = classes;
            // MzLean.PreDetach runs before a rider gets out of a vehicle
            try { new Harmony("pellavio.lean.Core").Patch(AccessTools.Method(typeof(EntityVehicle), "DetachEntity"), prefix: new HarmonyMethod(typeof(MzLean), "PreDetach")); }
            catch (Exception dx) { Log.Warning("[PellavioLean:Core] getting-out hook: " + dx.Message); }
            HashSet<string> hudClasses = MzCoreReg.HudClasses;
            go.AddComponent<MzHud>().classes = hudClasses;
            // MzProbe is attached only when the environment variable is exactly "1".
            if (Environment.GetEnvironmentVariable("PELLAVIO_DEBUG") == "1") go.AddComponent<MzProbe>().classes = hudClasses;
            go.AddComponent<MzGrip>().classes = hudClasses;
            go.AddComponent<MzRest>().classes = hudClasses;
            MzAirOpt.Load();
            MzGrass.Boot(go);
            // The registry component is attached after the others are built.
            go.AddComponent<MzCoreReg>();
            go.AddComponent<MzSeatFit>();
            go.AddComponent<MzHideCrew>();
            MzTrace.Start(go);
            go.AddComponent<MzProne>();
            go.AddComponent<MzLampTone>();
            go.AddComponent<MzHitbox>();
            go.AddComponent<MzDriveSum>();
            go.AddComponent<MzTurret>();
            // The counts reflect only what discovery has found at this point, hence "so far".
            Log.Out("[PellavioCore] 1.21.0 loaded: " + classes.Count + " vehicle classes from " + MzCoreReg.Mods + " vehicle mods so far (L cycles third person / first person / hood / bird's eye)");
        }
    }
}
