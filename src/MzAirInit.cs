/*
 * Starts the add-on. Boot stands down when another flight assembly's type resolves, loads weapons,
 * then runs InitMod inside a catch that logs any failure. InitMod applies the patches shared with
 * servers and creates the ground-loading object. Only on clients does it also add the UI patches
 * and a persistent object holding the flight, gunner camera, effects and tablet components.
 */
using System;
using UnityEngine;

namespace BriteNor
{
	public class MzAirInit
	{
		public const string Version = "1.22.3";

		public static void Boot(Mod _modInstance)
		{
			if (Type.GetType("PellavioF117.ModInit, PellavioF117") != null)
			{
				Log.Out("[PellavioAir] off: PellavioF117.dll is installed and runs its own flight code");
				return;
			}
			MzAirWeapons.LoadAll();
			// a throw out of InitMod is caught here so it is logged rather than taking the mod down
			try
			{
				new MzAirInit().InitMod(_modInstance);
			}
			catch (Exception e)
			{
				Log.Error("[PellavioAir] start failed: " + e);
			}
		}

		public void InitMod(Mod _modInstance)
		{
			MzAirStealth.Patch();
			MzAirHaze.Patch();
			MzDroneSave.Patch();
			MzAirChunkFly.Patch();
			MzAirBlast.Patch();
			GameObject gob = new GameObject("PellavioAirGround");
			// DontDestroyOnLoad keeps the object alive across scene loads.
			UnityEngine.Object.DontDestroyOnLoad(gob);
			gob.AddComponent<MzAirGround>();
			// A dedicated server stops here, without the client-only patches or components.
			if (GameManager.IsDedicatedServer)
			{
				Log.Out("[PellavioAir] " + Version + " loaded on a dedicated server (stealth, bomb relay and ground loading)");
				return;
			}
			MzDroneTablet.Patch();
			MzAirChute.Patch();
			GameObject go = new GameObject("PellavioAir");
			UnityEngine.Object.DontDestroyOnLoad(go);
			go.AddComponent<MzAirPlanes>();
			go.AddComponent<MzAirGunnerCam>();
			go.AddComponent<MzAirFx>();
			go.AddComponent<MzDroneTablet>();
			Log.Out("[PellavioAir] " + Version + " loaded");
		}
	}
}
