/*
 * Runs a tilt-rotor on top of the helicopter model. Init parses the nacelle parts and the plane's
 * top speed. Update moves nacelle between 0 (up) and 1 (forward) over tiltSeconds and rotates the
 * parts to match. PhysicsInputMove uses plane flight from the halfway point onward and helicopter
 * flight below it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
	// Tilt-rotor: flies as a helicopter with the nacelles up and as a plane with them forward.
	// Parts take tiltNacelles="name:axis:degrees[;...]"; a leading minus reverses the axis.
	public class EntityMzTilt : EntityMzHeli
	{
		public float nacelle;

		public bool nacelleForward;

		private bool nacFound;

		public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
		{
			base.Init(_entityClass, _assets, _eModelAssets);
			DynamicProperties dynamicProperties = (vehicle != null) ? vehicle.Properties : null;
			if (dynamicProperties == null)
			{
				return;
			}
			dynamicProperties.ParseFloat("tiltSeconds", ref this.tiltSeconds);
			string spec = "";
			dynamicProperties.ParseString("tiltNacelles", ref spec);
			// Entries with fewer than three fields are skipped, and any axis other than x or z
			// means y. For example, "rotorL:-x:90" turns rotorL by up to 90 deg about -x.
			string[] entries = spec.Split(';');
			foreach (string raw in entries)
			{
				string[] p = raw.Trim().Split(':');
				if (p.Length >= 3)
				{
					string lower = p[1].Trim().ToLowerInvariant();
					bool neg = lower.StartsWith("-");
					if (neg)
					{
						lower = lower.Substring(1);
					}
					Vector3 axis = (lower == "x") ? Vector3.right : ((lower == "z") ? Vector3.forward : Vector3.up);
					this.nacs.Add(new EntityMzTilt.Nac
					{
						name = p[0].Trim(),
						axis = (neg ? (-axis) : axis),
						deg = float.Parse(p[2].Trim(), System.Globalization.CultureInfo.InvariantCulture)
					});
				}
			}
			float airTop = 95f;
			dynamicProperties.ParseFloat("airTopSpeed", ref airTop);
			// Replaces the helicopter top speed with the plane value, which is 95 m/s unless set.
			topSpeed = airTop;
		}

		public override void PhysicsInputMove()
		{
			if (this.nacelle >= 0.5f)
			{
				this.PlanePhysics();
				Rigidbody rb = this.vehicleRB;
				if (rb != null && !this.isEntityRemote && this.nacelle < 1f && this.hasDriver && this.IsEngineRunning)
				{
					// While still tilting, adds up to 2 G of lift, scaled by how far the nacelles
					// are still up and how far speed is below stall. At 0.5 and standing still
					// this gives 1 G, fading to zero at stall speed or full tilt.
					rb.AddForce(Vector3.up * G * (1f - this.nacelle) * 2f * Mathf.Clamp01(1f - rb.velocity.magnitude / Mathf.Max(1f, this.stallSpeed)), ForceMode.Acceleration);
				}
				return;
			}
			this.HeliPhysics();
		}

		public override void Update()
		{
			base.Update();
			if (this.hasDriver && !this.isEntityRemote && base.GetAttachedPlayerLocal() != null && !EntityMzPlane.UiBusy() && MzIn.KeyDown(KeyCode.J, MzKeys.Tilt))
			{
				// Tilting forward is refused on the ground, but tilting back up is always allowed.
				if (!this.nacelleForward && base.GetWheelsOnGround() > 0)
				{
					GameManager.ShowTooltip(base.GetAttachedPlayerLocal(), "Nacelles stay up on the ground (the rotors would strike it)", false, false, 0f);
				}
				else
				{
					this.nacelleForward = !this.nacelleForward;
				}
			}
			// The full travel takes tiltSeconds, and never less than 1 s.
			this.nacelle = Mathf.MoveTowards(this.nacelle, this.nacelleForward ? 1f : 0f, Time.deltaTime / Mathf.Max(1f, this.tiltSeconds));
			if (GameManager.IsDedicatedServer)
			{
				return;
			}
			// Parts are looked up once. rest keeps each part's starting rotation so the tilt is
			// applied from it each frame rather than accumulating.
			if (!this.nacFound)
			{
				this.nacFound = true;
				Transform root = (ModelTransform != null) ? ModelTransform : base.transform;
				foreach (EntityMzTilt.Nac nac in this.nacs)
				{
					nac.t = MzAirPlanes.FindDeep(root, nac.name);
					if (nac.t == null)
					{
						Log.Warning("[PellavioAir] nacelle part '" + nac.name + "' not found on " + entityId.ToString());
						continue;
					}
					nac.rest = nac.t.localRotation;
				}
			}
			foreach (EntityMzTilt.Nac nac2 in this.nacs)
			{
				if (nac2.t != null)
				{
					nac2.t.localRotation = nac2.rest * Quaternion.AngleAxis(nac2.deg * this.nacelle, nac2.axis);
				}
			}
		}

		public float tiltSeconds = 12f;

		private readonly List<EntityMzTilt.Nac> nacs = new List<EntityMzTilt.Nac>();

		private class Nac
		{
			public string name;
			public Transform t;
			public Vector3 axis;
			public float deg;
			public Quaternion rest;
		}
	}
}
