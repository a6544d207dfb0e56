/*
 * Flies a vehicle as a helicopter. Init reads tuning values from the vehicle properties, and
 * Update toggles the saved easy mode when the local pilot presses a key. On each physics step,
 * HeliPhysics turns collective, cyclic and yaw input into lift, drag and torque accelerations on
 * the rigidbody. The collective persists between steps and also drives the engine throttle. Easy
 * mode adds a horizontal controller that holds a hover, and it caps descent by the wheel clearance
 * measured in EasyClearance.
 */
using System;
using UnityEngine;

namespace BriteNor
{
	// Helicopter: a collective instead of a throttle, cyclic tilt and yaw on the keys, and an
	// optional easy mode that hovers and holds its height when the keys are let go.
	public class EntityMzHeli : EntityMzPlane
	{
		public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
		{
			base.Init(_entityClass, _assets, _eModelAssets);
			// The field initialisers act as defaults, and any of them may be overridden by a
			// vehicle property.
			DynamicProperties dynamicProperties = (vehicle != null) ? vehicle.Properties : null;
			if (dynamicProperties != null)
			{
				dynamicProperties.ParseFloat("heliTopSpeed", ref heliTop);
				dynamicProperties.ParseFloat("heliMaxTilt", ref heliTilt);
				dynamicProperties.ParseFloat("heliClimb", ref heliClimb);
				dynamicProperties.ParseFloat("heliSink", ref heliSink);
				dynamicProperties.ParseFloat("heliYawRate", ref heliYaw);
				dynamicProperties.ParseFloat("heliTiltRate", ref heliTiltRate);
				dynamicProperties.ParseFloat("heliLeverRate", ref heliLeverRate);
				dynamicProperties.ParseFloat("heliMaxG", ref heliMaxG);
			}
			topSpeed = heliTop;
			MzAirOpt.Load();
			Log.Out("[PellavioAir] rotorcraft model on " + entityId.ToString() + ": top " + heliTop.ToString("F0") + " m/s at " + heliTilt.ToString("F0") + " deg tilt, climb " + heliClimb.ToString("F0") + " m/s, sink " + heliSink.ToString("F0") + " m/s, yaw " + heliYaw.ToString("F0") + " deg/s");
		}

		public override void PhysicsInputMove()
		{
			HeliPhysics();
		}

		public override void Update()
		{
			base.Update();
			EntityPlayerLocal playerLocal = GetAttachedPlayerLocal();
			// The mode is a static saved option, so toggling it here changes it for every
			// helicopter.
			if (playerLocal != null && !isEntityRemote && this.AttachedMainEntity == playerLocal && !EntityMzPlane.UiBusy() && MzIn.KeyDown(KeyCode.K, MzKeys.EasyHeli))
			{
				MzAirOpt.EasyHeli = !MzAirOpt.EasyHeli;
				MzAirOpt.Save();
				GameManager.ShowTooltip(playerLocal, MzAirOpt.EasyHeli ? "Easy helicopter controls ON: let go of the keys and it hovers and holds its height" : "Easy helicopter controls OFF: the full flight model", false, false, 0f);
				Log.Out("[PellavioAir] easy helicopter controls " + (MzAirOpt.EasyHeli ? "on" : "off"));
			}
		}

		// Lowest clearance under the wheels, from a ray cast down from each hub, less the wheel
		// radius.
		private float EasyClearance()
		{
			// Returns aglNow unchanged at 40 m or more. The 42 m rays cover that range plus their
			// 1 m start above the hub.
			float clear = aglNow;
			if (aglNow >= 40f || wheels == null)
			{
				return clear;
			}
			const int mask = -5; // every layer but Ignore Raycast
			for (int i = 0; i < wheels.Length; i++)
			{
				UnityEngine.WheelCollider wc = (wheels[i] != null) ? wheels[i].wheelC : null;
				if (wc == null)
				{
					continue;
				}
				Vector3 hub;
				Quaternion wr;
				wc.GetWorldPose(out hub, out wr);
				RaycastHit[] hits = Physics.RaycastAll(hub + Vector3.up, Vector3.down, 42f, mask, QueryTriggerInteraction.Ignore);
				for (int j = 0; j < hits.Length; j++)
				{
					Collider c = hits[j].collider;
					// Hits on the aircraft's own colliders or its rigidbody are skipped, so the
					// vehicle never measures against itself.
					if (c == null || own.Contains(c) || vehicleRB != null && c.attachedRigidbody == vehicleRB)
					{
						continue;
					}
					// Takes the hit distance less the 1 m raised start and the wheel radius,
					// floored at zero. For example, a hit 6.5 m down with a 0.5 m wheel gives 5 m.
					float reach = Mathf.Max(0f, hits[j].distance - 1f - wc.radius);
					if (reach < clear)
					{
						clear = reach;
					}
				}
			}
			return clear;
		}

		protected void HeliPhysics()
		{
			Rigidbody rb = this.vehicleRB;
			if (this.isEntityRemote || rb == null)
			{
				return;
			}
			this.WheelFix(rb);
			float dt = Time.fixedDeltaTime;
			Transform rt = this.PhysicsTransform;
			Vector3 v = rb.velocity;
			bool onGround = base.GetWheelsOnGround() > 0;
			this.velocityMax = 1000f;
			if (this.vehicle != null && this.vehicle.CanTurbo)
			{
				this.vehicle.CanTurbo = false;
			}
			// Unity drag stays at zero because the horizontal drag below is applied explicitly.
			if (rb.drag != 0f)
			{
				rb.drag = 0f;
			}
			this.PlaceCom(rb);
			bool pilot = this.hasDriver && this.movementInput != null && !EntityMzPlane.UiBusy();
			bool easy = this.hasDriver && MzAirOpt.EasyHeli;
			// lift is +1 for climb, -1 for sink, and 0 for both or neither.
			float lift = pilot ? (MzIn.LiftUp(this.movementInput) ? 1f : 0f) - (MzIn.LiftDown(this.movementInput) ? 1f : 0f) : 0f;
			if (!this.hasDriver)
			{
				this.collective = Mathf.MoveTowards(this.collective, 0f, this.heliLeverRate * dt);
			}
			else if (easy)
			{
				// a held key drives the lever to its end; released, it returns to the hover point
				this.collective = Mathf.MoveTowards(this.collective, lift > 0f ? 1f : lift < 0f ? 0f : onGround ? 0.35f : 0.5f, 2.5f * dt);
			}
			else
			{
				// Full mode integrates the keys. At 0.6 per second, holding climb from 0.5 reaches
				// full travel in about 0.83 s.
				this.collective = Mathf.Clamp01(this.collective + lift * this.heliLeverRate * dt);
			}
			bool spinning = this.hasDriver && this.IsEngineRunning && this.rotorSpeed > 0.9f;
			// This runs after every mode: on the ground, a low lever with no key drifts to 0.35,
			// which is below the 0.4 parked limit.
			if (onGround && this.collective < 0.5f && Mathf.Abs(lift) < 0.01f)
			{
				this.collective = Mathf.MoveTowards(this.collective, 0.35f, this.heliLeverRate * dt);
			}
			// Throttle follows the lever mapped onto 0.35 to 1 (a lever of 0.5 gives about 0.68)
			// and slews at 0.5 per second.
			this.throttle = Mathf.MoveTowards(this.throttle, this.hasDriver && this.IsEngineRunning ? Mathf.Lerp(0.35f, 1f, this.collective) : 0f, 0.5f * dt);
			if (this.vehicle != null)
			{
				this.vehicle.CurrentMotorTorquePercent = this.throttle;
				this.vehicle.CurrentIsAccel = this.collective > 0.6f;
			}
			this.parked = (onGround && this.collective <= 0.4f);
			this.brakeHeld = this.parked;
			float pitch = 0f;
			float roll = 0f;
			float yaw = 0f;
			if (pilot)
			{
				pitch = Mathf.Clamp(EntityMzPlane.Axis(KeyCode.W, MzKeys.GameFwd, KeyCode.S, MzKeys.GameBack) + EntityMzPlane.Axis(KeyCode.UpArrow, MzKeys.PitchDown, KeyCode.DownArrow, MzKeys.PitchUp), -1f, 1f);
				roll = EntityMzPlane.Axis(KeyCode.RightArrow, MzKeys.RollRight, KeyCode.LeftArrow, MzKeys.RollLeft);
				yaw = Mathf.Clamp(MzIn.StrafeOf(this.movementInput), -1f, 1f);
			}
			this.inPitch = -pitch;
			this.inRoll = roll;
			this.inYaw = yaw;
			// Until the rotor passes 0.9 with a driver and a running engine, no flight forces are
			// applied. The inputs above are still stored.
			if (!spinning)
			{
				return;
			}
			Vector3 up = rt.up;
			// Flooring upY at 0.5 means the tilt correction can at most double the lift.
			float upY = Mathf.Max(0.5f, up.y);
			// A lever of 0.5 holds a hover, 1 gives +heliClimb and 0 gives -heliSink. For example,
			// 0.75 with a climb of 10 asks for 5 m/s up.
			float verticalTarget = (this.collective >= 0.5f) ? (this.collective - 0.5f) * 2f * this.heliClimb : (this.collective - 0.5f) * 2f * this.heliSink;
			if (easy && verticalTarget < 0f && this.aglNow >= 0f)
			{
				// Easy descent is limited to 60% of the clearance per second, but never to less
				// than 1.5 m/s. At 10 m clear, sinking is capped at 6 m/s.
				verticalTarget = Mathf.Max(verticalTarget, -Mathf.Max(1.5f, this.EasyClearance() * 0.6f));
			}
			// Divides G by upY so the vertical part still cancels gravity when tilted, adds 2.5
			// times the vertical speed error, and clamps the result to 0 through heliMaxG times G.
			float lift2 = Mathf.Clamp(G / upY + (verticalTarget - v.y) * 2.5f / upY, 0f, this.heliMaxG * G);
			if (onGround && this.collective <= 0.5f)
			{
				// On the ground, lift is capped at 1.6 G times the lever. At 0.35 that is 0.56 G,
				// so the wheels stay down.
				lift2 = Mathf.Min(lift2, G * this.collective * 1.6f);
			}
			rb.AddForce(up * lift2, ForceMode.Acceleration);
			Vector3 hv = new Vector3(v.x, 0f, v.z);
			float spd = hv.magnitude;
			// The linear and quadratic terms are fitted so that drag at heliTop equals
			// G·tan(heliTilt), which makes heliTop the top speed at full tilt.
			float drag = G * Mathf.Tan(this.heliTilt * Deg);
			float linear = Mathf.Min(0.15f, 0.3f * drag / this.heliTop);
			float quad = (drag - linear * this.heliTop) / (this.heliTop * this.heliTop);
			// Capping at spd/dt means one step's drag can at most stop the horizontal motion,
			// never reverse it.
			Vector3 accel = (spd > 0.1f) ? -hv / spd * Mathf.Min(quad * spd * spd + linear * spd, spd / dt) : Vector3.zero;
			if (spd > 0.1f)
			{
				rb.AddForce(accel, ForceMode.Acceleration);
			}
			Vector3 fwd = Vector3.ProjectOnPlane(rt.forward, Vector3.up).normalized;
			Vector3 right = Vector3.Cross(Vector3.up, fwd);
			float tip = Mathf.Asin(Mathf.Clamp(-rt.forward.y, -1f, 1f));
			float roll2 = Mathf.Asin(Mathf.Clamp(Vector3.Dot(rt.right, Vector3.up), -1f, 1f));
			float pitchCmd = onGround ? 0f : pitch * this.heliTilt * Deg;
			float rollCmd = onGround ? 0f : -roll * this.heliTilt * Deg;
			float yawCmd = yaw * this.heliYaw * Deg;
			if (easy && !onGround)
			{
				float drag2 = G * Mathf.Tan(this.heliTilt * Deg);
				float easyTilt = Mathf.Min(this.heliTilt, 15f) * Deg;
				if (spd > 1f)
				{
					// Limits the yaw rate so that turning the velocity needs at most 1.4 times
					// drag2 of sideways acceleration.
					yawCmd = Mathf.Clamp(yawCmd, -1.4f * drag2 / spd, 1.4f * drag2 / spd);
				}
				// Forward stick asks for up to heliTop, while backward and sideways stick ask for
				// only 35% of it.
				float sideS = pitch >= 0f ? pitch * this.heliTop : pitch * this.heliTop * 0.35f;
				float sideR = roll * this.heliTop * 0.35f;
				Vector3 want = fwd * sideS + right * sideR;
				// Closes the velocity error with a gain of 1.2, and adds the yaw rate crossed with
				// the target so the target turns with the nose.
				Vector3 wantedLin = (want - hv) * 1.2f + Vector3.Cross(new Vector3(0f, rb.angularVelocity.y, 0f), want);
				Vector3 havail = fwd * Mathf.Clamp(Vector3.Dot(wantedLin, fwd), -drag2, drag2) + right * Mathf.Clamp(Vector3.Dot(wantedLin, right), -1.5f * drag2, 1.5f * drag2);
				Vector3 shortfall = havail - accel;
				Vector3 dome = up * lift2;
				dome.y = 0f;
				// Applies havail directly after removing the drag already added and the horizontal
				// part of the tilted lift, so speed does not depend on attitude.
				rb.AddForce(havail - accel - dome, ForceMode.Acceleration);
				// Attitude is still tilted to match the asked-for acceleration, limited to 15 deg
				// or heliTilt, whichever is smaller.
				pitchCmd = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(shortfall, fwd), G), -easyTilt, easyTilt);
				rollCmd = -Mathf.Clamp(Mathf.Atan2(Vector3.Dot(shortfall, right), G), -easyTilt, easyTilt);
			}
			Vector3 locAv = Quaternion.Inverse(rb.rotation) * rb.angularVelocity;
			float rate = this.heliTiltRate * Deg;
			Vector3 aCmd = default(Vector3);
			// Pitch and roll rates are set to three times the angle error, capped at heliTiltRate.
			aCmd.x = Mathf.Clamp((pitchCmd - tip) * 3f, -rate, rate);
			aCmd.z = Mathf.Clamp((rollCmd - roll2) * 3f, -rate, rate);
			float drift = (spd > 8f) ? Mathf.Atan2(Vector3.Dot(hv, right), Mathf.Max(0.1f, Vector3.Dot(hv, fwd))) : 0f;
			// In full mode above 8 m/s, the nose weathervanes toward the direction of travel,
			// fading in between 8 and 28 m/s.
			aCmd.y = easy ? yawCmd : yawCmd + Mathf.Clamp(drift, -0.5f, 0.5f) * 1.5f * Mathf.Clamp01((spd - 8f) / 20f);
			if (onGround && this.collective < 0.45f)
			{
				aCmd.y *= 0.3f;
			}
			// Torque corrects the rate error, with a gain of 5 in the air and 3 on the ground.
			rb.AddRelativeTorque((aCmd - locAv) * ((!onGround) ? 5f : 3f), ForceMode.Acceleration);
		}

		public float heliTop = 60f;

		public float heliTilt = 25f;

		public float heliClimb = 10f;

		public float heliSink = 8f;

		public float heliYaw = 60f;

		public float heliTiltRate = 60f;

		public float heliLeverRate = 0.6f;

		public float heliMaxG = 2.2f;

		/// <summary>
		/// The collective lever runs from 0 to 1, where 0.5 holds a hover.
		/// </summary>
		public float collective = 0.5f;
	}
}
