/*
 * Adds a postfix to the vehicle UI check. When the game reports an aircraft out of reach, Post
 * allows the interaction again if the primary player is within the interact distance plus that
 * aircraft's radius. Radius measures the meshes once per entity id and caches the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
	// Widens the vehicle's UI interaction distance by the aircraft's horizontal size, measured once
	// per vehicle, so windows stay open on large aircraft.
	public static class MzAirReach
	{
		private static readonly Dictionary<int, float> radius = new Dictionary<int, float>();

		public static void Install()
		{
			try
			{
				var h = new Harmony("pellavio.air.reach");
				h.Patch(AccessTools.Method(typeof(EntityVehicle), "CheckUIInteraction"), null, new HarmonyMethod(typeof(MzAirReach).GetMethod("Post")));
			}
			catch (Exception e)
			{
				Log.Warning("[PellavioAir] reach patch: " + e.Message);
			}
		}

		/// <summary>The widest horizontal distance a mesh's bounds reach from the vehicle's position, capped at 45 m.
		/// Zero means nothing showed yet; nothing is cached then, so it is measured again later.</summary>
		private static float Radius(EntityVehicle v)
		{
			float r;
			if (radius.TryGetValue(v.entityId, out r))
			{
				return r;
			}
			r = 0f;
			Vector3 anchor = v.transform.position;
			foreach (Renderer m in v.GetComponentsInChildren<Renderer>(true))
			{
				if (m == null || !(m is MeshRenderer || m is SkinnedMeshRenderer))
				{
					continue;
				}
				Bounds b = m.bounds;
				// Ignores degenerate bounds and bounds more than 200 m across.
				if (b.size.sqrMagnitude <= 40000f && b.size.sqrMagnitude >= 1e-4f)
				{
					Vector3 from = b.center - anchor;
					from.y = 0f;
					Vector3 ex = b.extents;
					ex.y = 0f;
					// Adds the horizontal distance to the bounds centre and the smaller horizontal
					// half-extent. For example, a 10 by 4 m wing centred 6 m out gives 6 + 2 = 8
					// m.
					r = Mathf.Max(r, from.magnitude + Mathf.Min(ex.x, ex.z));
				}
			}
			if (r < 1f)
			{
				return 0f;
			}
			r = Mathf.Clamp(r, 0f, 45f);
			radius[v.entityId] = r;
			Log.Out("[PellavioAir] reach of aircraft " + v.entityId.ToString() + ": windows stay open within " + (Constants.cPlayerInteractDistance + r).ToString("F1") + " m of its middle");
			return r;
		}

		public static void Post(EntityVehicle __instance, ref bool __result)
		{
			// Only a false result for an aircraft is reconsidered; a true result is never changed.
			if (__result || !(__instance is EntityMzPlane))
			{
				return;
			}
			// Any exception inside is swallowed, which leaves the game's result as it was.
			try
			{
				EntityPlayerLocal lp = GameManager.Instance.World.GetPrimaryPlayer();
				if (!(lp == null))
				{
					float r = Constants.cPlayerInteractDistance + MzAirReach.Radius(__instance);
					// Compares squared distances, so no square root is taken.
					if (__instance.GetDistanceSq(lp) <= r * r)
					{
						__result = true;
					}
				}
			}
			catch
			{
			}
		}
	}
}
