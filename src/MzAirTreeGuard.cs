/*
 * Attached to an aircraft body, it records velocities on every physics step. When a collision
 * matches Phantom, it restores those velocities and ignores that collider pair from then on. The
 * first instance also patches the forward-collision handler with Skip and installs the reach
 * patch; both are process-wide.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
	// Keeps an aircraft's speed when it hits a stray collider on layer 23 sitting at the world
	// origin, and stops the vehicle's forward-collision handling for such hits.
	public class MzAirTreeGuard : MonoBehaviour
	{
		private Rigidbody rb;

		private Vector3 v0;

		private Vector3 w0;

		private Collider[] mine;

		private float logNext;

		public static int Saves;

		private static bool patched;

		private void Awake()
		{
			this.rb = base.GetComponent<Rigidbody>();
			if (!patched)
			{
				// The flag is set before the attempt, so a failed patch is not retried.
				patched = true;
				try
				{
					var h = new Harmony("pellavio.air.treeguard");
					h.Patch(AccessTools.Method(typeof(EntityVehicle), "OnCollisionForward"), new HarmonyMethod(typeof(MzAirTreeGuard).GetMethod("Skip")));
				}
				catch (Exception e)
				{
					Log.Warning("[PellavioAir] tree guard patch: " + e.Message);
				}
				MzAirReach.Install();
			}
		}

		// A collider on layer 23 whose root sits within 1.5 m of the world origin.
		public static bool Phantom(Collider o)
		{
			GameObject go;
			return o != null && (go = o.gameObject).layer == 23 && go.transform.root.position.sqrMagnitude <= 2.25f;
		}

		/// <summary>
		/// A Harmony prefix, where returning false skips the original handler. ParkedSkip is
		/// checked for any vehicle, and after that only a non-kinematic aircraft skips hits that
		/// match Phantom.
		/// </summary>
		public static bool Skip(EntityVehicle __instance, UnityEngine.Collision collision)
		{
			if (collision == null)
			{
				return true;
			}
			if (EntityMzPlane.ParkedSkip(__instance, collision))
			{
				return false;
			}
			if (!(__instance is EntityMzPlane))
			{
				return true;
			}
			Rigidbody rb = __instance.vehicleRB;
			if (rb == null || rb.isKinematic)
			{
				return true;
			}
			return !Phantom(collision.collider);
		}

		private void FixedUpdate()
		{
			if (this.rb != null && !this.rb.isKinematic)
			{
				// Records the velocities before the solver runs, so Hit can restore the values
				// from before the impact.
				this.v0 = this.rb.velocity;
				this.w0 = this.rb.angularVelocity;
			}
		}

		private void OnCollisionEnter(UnityEngine.Collision c)
		{
			this.Hit(c);
		}

		private void OnCollisionStay(UnityEngine.Collision c)
		{
			this.Hit(c);
		}

		private void Hit(UnityEngine.Collision c)
		{
			Collider o = c.collider;
			// Below 20 m/s (400 is its square), the hit is left to the physics engine.
			if (this.rb == null || this.rb.isKinematic || this.v0.sqrMagnitude < 400f || !MzAirTreeGuard.Phantom(o))
			{
				return;
			}
			this.rb.velocity = this.v0;
			this.rb.angularVelocity = this.w0;
			if (this.mine == null)
			{
				this.mine = base.GetComponentsInChildren<Collider>(true);
			}
			foreach (Collider me in this.mine)
			{
				if (me != null && !me.isTrigger)
				{
					Physics.IgnoreCollision(me, o, true);
				}
			}
			MzAirTreeGuard.Saves++;
			// The log is limited to once every 2 s, while Saves counts every hit.
			if (Time.time >= this.logNext)
			{
				this.logNext = Time.time + 2f;
				Log.Out("[PellavioAir] kept speed through a tree collider at the world origin point (" + o.transform.root.name + ", " + this.v0.magnitude.ToString("F1") + " m/s; " + MzAirTreeGuard.Saves.ToString() + " so far)");
			}
		}
	}
}
