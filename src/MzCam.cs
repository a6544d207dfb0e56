/*
 * Replaces the driving camera each frame for vehicles whose class is listed in classes, and the L
 * key cycles four views: third person, first person, hood and bird's eye. Update works out who
 * rides what each frame, resets per-ride state when the vehicle, player or seat changes, and reads
 * the key. LateUpdate then overwrites the game camera's position and rotation for the chosen view.
 * The views change the head scale, head mesh shadows, the near clip plane and the icon flag, and
 * Restore undoes all of these; it runs on every view, seat or vehicle change and on destroy. Hood
 * points come from per-vehicle mod settings, a mesh search for the windscreen base, or a collider
 * ray probe, and are worked out once per ride.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BriteNor
{
	/// <summary>
	/// The high execution order makes this component run after scripts with a lower order, so the
	/// pose written in LateUpdate lands after theirs.
	/// </summary>
	[DefaultExecutionOrder(32100)]
	public class MzCam : MonoBehaviour
	{
		/// <summary>
		/// Scans the loaded assemblies once for the competing camera mod and caches the answer in
		/// witosCam, so later calls only read the field; the log line is written only on that first
		/// scan.
		/// </summary>
		private static bool WitosCamera()
		{
			if (MzCam.witosCam < 0)
			{
				MzCam.witosCam = 0;
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.GetName().Name == "WitosCameraMod")
					{
						MzCam.witosCam = 1;
					}
				}
				if (MzCam.witosCam == 1)
				{
					Log.Out("[PellavioCam:Core] Witos camera mod installed: it handles L, this camera stays off");
				}
			}
			return MzCam.witosCam == 1;
		}

		private void Update()
		{
			MzKeys.Boot();
			// While the other mod is present, both veh and the shared RideVeh are cleared, so
			// LateUpdate and OnGUI do nothing.
			if (MzCam.WitosCamera())
			{
				this.veh = null;
				MzCam.RideVeh = null;
				return;
			}
			World world = GameManager.Instance == null ? null : GameManager.Instance.World;
			EntityPlayerLocal player = (world == null) ? null : world.GetPrimaryPlayer();
			EntityVehicle entityVehicle = (player == null) ? null : (player.AttachedToEntity as EntityVehicle);
			// A vehicle with no class, or a class not in classes, counts as no vehicle, so an
			// empty set turns every view off.
			if (entityVehicle != null && (entityVehicle.EntityClass == null || !this.classes.Contains(entityVehicle.EntityClass.entityClassName)))
			{
				entityVehicle = null;
			}
			MzCam.RideVeh = entityVehicle;
			// When the ride changes, the marker hidden for the previous vehicle is shown again;
			// exceptions are swallowed so navHid is still cleared.
			if (entityVehicle != this.veh && this.navHid != null)
			{
				try
				{
					if (this.navHid.NavObject != null)
					{
						this.navHid.NavObject.hiddenOnCompass = false;
					}
				}
				catch
				{
				}
				this.navHid = null;
			}
			if (entityVehicle != null)
			{
				try
				{
					// Only a marker that was visible is hidden and remembered, so a marker hidden
					// by other code is never turned back on here.
					if (entityVehicle.NavObject != null && !entityVehicle.NavObject.hiddenOnCompass)
					{
						entityVehicle.NavObject.hiddenOnCompass = true;
						this.navHid = entityVehicle;
					}
				}
				catch
				{
				}
			}
			// A new vehicle or player first undoes the old view, then clears head, hood and bird
			// state so they are worked out again; mode is static and carries over to the next
			// ride.
			if (entityVehicle != this.veh || player != this.ply)
			{
				this.Restore();
				this.veh = entityVehicle;
				this.ply = player;
				this.head = null;
				this.hoodReady = false;
				this.birdInit = false;
				this.seatNow = -2;
				if (entityVehicle != null)
				{
					Log.Out("[PellavioCam:Core] in " + entityVehicle.EntityClass.entityClassName + ", view " + MzCam.Names[MzCam.mode]);
				}
			}
			if (this.veh == null)
			{
				return;
			}
			// While MzLean.Active is set, the view effects are undone and nothing else runs, and
			// LateUpdate checks the same flag.
			if (MzLean.Active)
			{
				if (this.headHidden || this.nearSaved >= 0f)
				{
					this.Restore();
				}
				return;
			}
			int seat = this.veh.FindAttachSlot(this.ply);
			// In a gunner seat, gunnerSeat makes LateUpdate and OnGUI stand down; seatNow still
			// follows the seat, so moving on to another seat counts as a change.
			if (MzTurret.IsGunner(this.veh, seat))
			{
				if (this.headHidden || this.nearSaved >= 0f)
				{
					this.Restore();
				}
				this.seatNow = seat;
				this.gunnerSeat = true;
				return;
			}
			this.gunnerSeat = false;
			// A seat change in the same vehicle undoes the view and drops the cached head so it is
			// found again; -2 marks the first reading of a ride, which is only stored.
			if (seat != this.seatNow)
			{
				if (this.seatNow != -2)
				{
					this.Restore();
					this.head = null;
					Log.Out(string.Concat(new string[]
					{
						"[PellavioCam:Core] seat ",
						(this.seatNow + 1).ToString(),
						" -> ",
						(seat + 1).ToString(),
						", view ",
						MzCam.Names[MzCam.mode],
						" applied again"
					}));
				}
				this.seatNow = seat;
			}
			LocalPlayerUI uiforPlayer = LocalPlayerUI.GetUIForPlayer(this.ply);
			// The key is ignored while a modal window is open. Mode steps 0, 1, 2, 3, then back to
			// 0, and first person jumps to hood when MzHideCrew reports this seat hidden. After a
			// switch the note shows for 1.5 s and birdInit is cleared, so the bird distance and
			// the hood look are set again.
			if ((uiforPlayer == null || uiforPlayer.windowManager == null || !uiforPlayer.windowManager.IsModalWindowOpen()) && MzIn.KeyDown(KeyCode.L, MzKeys.View))
			{
				MzCam.mode = (MzCam.mode + 1) % 4;
				if (MzCam.mode == 1 && MzHideCrew.Hidden(this.veh, seat))
				{
					MzCam.mode = 2;
				}
				this.noteUntil = Time.time + 1.5f;
				this.birdInit = false;
				Log.Out("[PellavioCam:Core] view " + MzCam.Names[MzCam.mode]);
				this.Restore();
			}
		}

		/// <summary>
		/// Acts only for modes 1 to 3 when a ride is active; otherwise the game camera is
		/// untouched. FirstPersonActive is cleared first and set again only on a frame that draws
		/// first person.
		/// </summary>
		private void LateUpdate()
		{
			MzCam.FirstPersonActive = false;
			if (this.veh == null || this.ply == null || MzCam.mode == 0 || MzLean.Active || this.gunnerSeat)
			{
				return;
			}
			Camera camera = (this.ply.playerCamera != null) ? this.ply.playerCamera : Camera.main;
			if (camera == null)
			{
				return;
			}
			Transform camTf = camera.transform;
			Transform vehTf = this.veh.transform;
			Transform frame = vehTf;
			// A child named M, when present, is the reference frame instead of the root; all hood
			// and bird offsets are local to it.
			Transform childM = vehTf.Find("M");
			if (childM != null)
			{
				frame = childM;
			}
			Vector3 up = frame.up;
			Vector3 forward = frame.forward;
			// This check runs again here because a later seat change can land on a hidden-crew
			// seat without a key press.
			if (MzCam.mode == 1 && MzHideCrew.Hidden(this.veh, this.seatNow))
			{
				MzCam.mode = 2;
				this.noteUntil = Time.time + 1.5f;
				this.Restore();
				Log.Out(string.Concat(new string[]
				{
					"[PellavioCam:Core] first person skipped: hidden crew, no interior (",
					this.veh.EntityClass.entityClassName,
					" seat ",
					(this.seatNow + 1).ToString(),
					"), view Hood"
				}));
				return;
			}
			if (MzCam.mode == 1)
			{
				// The head bone is found by name once per ride or seat and cached; without one,
				// first person does nothing this frame.
				if (this.head == null)
				{
					this.head = MzCam.FindDeep(this.ply.transform, "Head");
				}
				if (this.head == null)
				{
					return;
				}
				// On the first frame, the scale is saved for Restore, the head is shrunk to near
				// zero and head-like meshes go shadow-only.
				if (!this.headHidden)
				{
					this.headScale = this.head.localScale;
					this.head.localScale = Vector3.one * 0.0001f;
					this.headHidden = true;
					this.HideHead();
					this.nextHeadCheck = Time.time + 0.25f;
				}
				else
				{
					// If the head is scaled back up, it is shrunk again every frame; the log line
					// is written only once.
					if (this.head.localScale.x > 0.001f)
					{
						this.head.localScale = Vector3.one * 0.0001f;
						if (!this.scaleResetLogged)
						{
							this.scaleResetLogged = true;
							Log.Out("[PellavioCam:Core] first person: the game sets the head scale back each frame, shrunk again every frame");
						}
					}
					// Renderers are checked every 0.25 s rather than every frame and hidden again
					// if any head-like mesh is no longer shadow-only.
					if (Time.time >= this.nextHeadCheck)
					{
						this.nextHeadCheck = Time.time + 0.25f;
						if (this.HeadShown())
						{
							this.HideHead();
							Log.Out("[PellavioCam:Core] first person: the game showed the head again, hidden again");
						}
					}
				}
				// The original near plane is saved once, and a value of nearSaved >= 0 marks it
				// saved; the shorter plane lets geometry close to the eye be drawn.
				if (this.nearSaved < 0f)
				{
					this.nearSaved = camera.nearClipPlane;
					camera.nearClipPlane = 0.06f;
				}
				// The eye faces the vehicle's forward unless the body model's forward, flattened
				// onto the vehicle's up plane, keeps a squared length above 0.25. That means the
				// body is tilted less than 60 degrees toward up or down.
				Vector3 facing = forward;
				try
				{
					Transform model = (this.ply.emodel != null) ? this.ply.emodel.GetModelTransform() : null;
					if (model != null)
					{
						Vector3 flatFwd = Vector3.ProjectOnPlane(model.forward, up);
						if (flatFwd.sqrMagnitude > 0.25f)
						{
							facing = flatFwd.normalized;
						}
					}
				}
				catch
				{
				}
				if (this.seatNow != this.eyeLogged)
				{
					this.eyeLogged = this.seatNow;
					Log.Out("[PellavioCam:Core] first person eye: seat " + (this.seatNow + 1).ToString() + " faces " + Vector3.SignedAngle(forward, facing, up).ToString("F0") + " deg from the vehicle's front");
				}
				bool isPlane = this.veh is EntityMzPlane;
				// The eye sits 0.07 m above the head bone and ahead along the facing, 0.21 m in an
				// EntityMzPlane and 0.09 m otherwise. Only aircraft get a forced rotation;
				// elsewhere the game's look rotation is kept.
				camTf.position = this.head.position + up * 0.07f + facing * (isPlane ? 0.21f : 0.09f);
				if (isPlane)
				{
					camTf.rotation = this.AirLook(facing, up);
				}
				MzCam.FirstPersonActive = true;
				return;
			}
			else if (MzCam.mode == 2)
			{
				// Hood data is computed once per ride and cached in hoodLocal, vehLen and
				// hoodLook.
				if (!this.hoodReady)
				{
					this.Hood(frame);
				}
				camTf.position = frame.TransformPoint(this.hoodLocal);
				// Aircraft get the airframe rotation every frame, and birdInit is set so the
				// one-time hood look below is skipped.
				if (this.veh is EntityMzPlane)
				{
					camTf.rotation = this.AirLook(forward, up);
					this.birdInit = true;
				}
				// Otherwise the rotation is forced only on the first frame after birdInit was
				// cleared; later frames leave rotation to the game.
				if (this.hoodLook && !this.birdInit)
				{
					camTf.rotation = Quaternion.LookRotation(frame.TransformDirection(this.hoodLookDir), frame.up);
					this.birdInit = true;
					return;
				}
			}
			else
			{
				// Bird's eye also needs Hood, because Hood sets vehLen.
				if (!this.hoodReady)
				{
					this.Hood(frame);
				}
				if (!this.birdInit)
				{
					// The start distance grows with length: vehLen 4 gives 1.3 * 4 + 7 = 12.2 m.
					this.birdDist = 1.3f * this.vehLen + 7f;
					this.birdInit = true;
				}
				float scroll = Input.mouseScrollDelta.y;
				if (scroll != 0f)
				{
					// Each scroll notch scales the distance by 12 percent, kept within 4 to 60 m;
					// one notch forward turns 12.2 m into about 10.7 m.
					this.birdDist = Mathf.Clamp(this.birdDist * (1f - 0.12f * scroll), 4f, 60f);
				}
				vp_FPCamera fpCam = this.ply.vp_FPCamera;
				// Yaw follows the third-person yaw, or the vehicle heading when there is no
				// vp_FPCamera. The down angle is 45 minus 0.8 times pitch, kept within 10 to 88,
				// so pitch 0 gives 45 and pitch 50 gives 5, raised to 10.
				float yaw = (fpCam != null) ? fpCam.yaw3P : vehTf.eulerAngles.y;
				float pitch = (fpCam != null) ? fpCam.pitch3P : 0f;
				float down = Mathf.Clamp(45f - 0.8f * pitch, 10f, 88f);
				Vector3 pivot = frame.TransformPoint(new Vector3(0f, 0.6f, 0f));
				Vector3 look = Quaternion.Euler(down, yaw, 0f) * Vector3.forward;
				// The camera goes birdDist back from a point 0.6 m above the reference origin. It
				// looks at a spot half a vehicle length further along the horizontal view
				// direction.
				camTf.position = pivot - look * this.birdDist;
				Vector3 ahead = new Vector3(look.x, 0f, look.z);
				// Looking straight down leaves almost no horizontal part, so it is dropped instead
				// of normalised.
				ahead = ((ahead.sqrMagnitude > 0.0001f) ? ahead.normalized : Vector3.zero);
				camTf.rotation = Quaternion.LookRotation(pivot + ahead * (0.5f * this.vehLen) - camTf.position, Vector3.up);
			}
			// Only bird's eye hides the on-screen icons; Restore puts the flag back.
			if (MzCam.mode == 3)
			{
				this.HideIcons();
			}
		}

		private void PlaceIcons(Camera cam)
		{
			try
			{
				if (XUiC_OnScreenIcons.ShowIcons)
				{
					LocalPlayerUI uiforPlayer = LocalPlayerUI.GetUIForPlayer(this.ply);
					XUi xui = (uiforPlayer != null) ? uiforPlayer.xui : null;
					XUiC_OnScreenIcons onScreenIconsWindow = (xui != null) ? xui.OnScreenIconsWindow : null;
					if (onScreenIconsWindow != null && onScreenIconsWindow.screenIconList != null && onScreenIconsWindow.screenIconList.Count != 0 && onScreenIconsWindow.ViewComponent != null)
					{
						Vector3 screenOffset = new Vector3(-onScreenIconsWindow.ViewComponent.Size.x * 0.5f, -onScreenIconsWindow.ViewComponent.Size.y * 0.5f, 0f);
						Vector3 forward = cam.transform.forward;
						Vector3 position = this.ply.GetPosition();
						int depth = 300;
						for (int i = onScreenIconsWindow.screenIconList.Count - 1; i >= 0; i--)
						{
							XUiC_OnScreenIcons.OnScreenIcon onScreenIcon = onScreenIconsWindow.screenIconList[i];
							if (onScreenIcon != null && !onScreenIcon.ReadyForUnload)
							{
								onScreenIcon.Update(screenOffset, position, forward, xui, ref depth);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (!this.iconErr)
				{
					this.iconErr = true;
					Log.Warning("[PellavioCam:Core] icon placement off: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Turns icons off and deactivates any icon objects still active, every frame in bird's
		/// eye. The original ShowIcons value is saved only on the first call after a Restore, so
		/// later calls don't save their own false. Errors are logged once through iconErr.
		/// </summary>
		private void HideIcons()
		{
			try
			{
				if (!this.iconsOff)
				{
					this.iconsOff = true;
					this.iconsWas = XUiC_OnScreenIcons.ShowIcons;
				}
				XUiC_OnScreenIcons.ShowIcons = false;
				LocalPlayerUI uiforPlayer = LocalPlayerUI.GetUIForPlayer(this.ply);
				XUi xui = (uiforPlayer != null) ? uiforPlayer.xui : null;
				XUiC_OnScreenIcons onScreenIconsWindow = (xui != null) ? xui.OnScreenIconsWindow : null;
				if (onScreenIconsWindow != null && onScreenIconsWindow.screenIconList != null)
				{
					foreach (XUiC_OnScreenIcons.OnScreenIcon onScreenIcon in onScreenIconsWindow.screenIconList)
					{
						if (onScreenIcon != null && !(onScreenIcon.Transform == null) && onScreenIcon.Transform.gameObject.activeSelf)
						{
							onScreenIcon.Transform.gameObject.SetActive(false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (!this.iconErr)
				{
					this.iconErr = true;
					Log.Warning("[PellavioCam:Core] icon hiding off: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Switches every active skinned mesh whose lowercased name holds a head-like word to
		/// shadow-only, so it vanishes but still casts a shadow. Each renderer is recorded once in
		/// hidR, with its prior mode at the same index in hidM. A prior shadow-only mode is saved
		/// as On, so a restore always shows the mesh.
		/// </summary>
		private void HideHead()
		{
			foreach (SkinnedMeshRenderer skinnedMeshRenderer in this.ply.GetComponentsInChildren<SkinnedMeshRenderer>(false))
			{
				string meshName = skinnedMeshRenderer.name.ToLowerInvariant();
				if (meshName.Contains("head") || meshName.Contains("hood") || meshName.Contains("hair") || meshName.Contains("mask") || meshName.Contains("helmet") || meshName.Contains("hat") || meshName.Contains("beard") || meshName.Contains("eye"))
				{
					if (this.hidR.IndexOf(skinnedMeshRenderer) < 0)
					{
						this.hidR.Add(skinnedMeshRenderer);
						this.hidM.Add((skinnedMeshRenderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) ? UnityEngine.Rendering.ShadowCastingMode.On : skinnedMeshRenderer.shadowCastingMode);
					}
					skinnedMeshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
				}
			}
			Log.Out("[PellavioCam:Core] first person: " + this.hidR.Count.ToString() + " head meshes hidden (shadow kept)");
		}

		/// <summary>
		/// Uses the same name test as HideHead and returns true at the first matching active mesh
		/// that is not shadow-only, which also catches meshes that appear after hiding.
		/// </summary>
		private bool HeadShown()
		{
			foreach (SkinnedMeshRenderer skinnedMeshRenderer in this.ply.GetComponentsInChildren<SkinnedMeshRenderer>(false))
			{
				string meshName = skinnedMeshRenderer.name.ToLowerInvariant();
				if (meshName.Contains("head") || meshName.Contains("hood") || meshName.Contains("hair") || meshName.Contains("mask") || meshName.Contains("helmet") || meshName.Contains("hat") || meshName.Contains("beard") || meshName.Contains("eye"))
				{
					if (skinnedMeshRenderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Puts back each saved mode by index and skips destroyed renderers, then empties both
		/// lists so the next HideHead starts fresh.
		/// </summary>
		private void ShowHead()
		{
			for (int i = 0; i < this.hidR.Count; i++)
			{
				if (this.hidR[i] != null)
				{
					this.hidR[i].shadowCastingMode = this.hidM[i];
				}
			}
			this.hidR.Clear();
			this.hidM.Clear();
		}

		/// <summary>
		/// Reads hood points once, on the first call, from a settings file in each loaded mod
		/// folder, then answers from the cached dictionary. A line 'hood.carA = 0, 1.4, 0.9' stores
		/// (0, 1.4, 0.9) under 'carA'. Values need exactly three invariant-culture floats, split by
		/// spaces or commas, and a later line or mod overwrites an earlier key. A failing mod is
		/// logged and skipped.
		/// </summary>
		private static bool HoodSet(string cls, out Vector3 at)
		{
			if (MzCam.hoodSet == null)
			{
				MzCam.hoodSet = new Dictionary<string, Vector3>(StringComparer.Ordinal);
				foreach (Mod mod in ModManager.GetLoadedMods())
				{
					try
					{
						if (mod == null || string.IsNullOrEmpty(mod.Path))
						{
							continue;
						}
						string path = global::System.IO.Path.Combine(mod.Path, "PellavioVehicle.txt");
						if (!global::System.IO.File.Exists(path))
						{
							continue;
						}
						string[] lines = global::System.IO.File.ReadAllLines(path);
						for (int i = 0; i < lines.Length; i++)
						{
							int eq = lines[i].IndexOf('=');
							// eq > 0 requires a key before '='; keys compare case-sensitively.
							if (eq > 0)
							{
								string key = lines[i].Substring(0, eq).Trim();
								if (key.StartsWith("hood."))
								{
									string[] parts = lines[i].Substring(eq + 1).Trim().Split(new char[]
									{
										' ',
										','
									}, StringSplitOptions.RemoveEmptyEntries);
									float x;
									float y;
									float z;
									if (parts.Length == 3 && float.TryParse(parts[0], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out x) && float.TryParse(parts[1], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out y))
									{
										if (float.TryParse(parts[2], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out z))
										{
											MzCam.hoodSet[key.Substring(5)] = new Vector3(x, y, z);
										}
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						Log.Warning("[PellavioCam:Core] hood keys in " + ((mod != null) ? mod.Name : "?") + ": " + ex.Message);
					}
				}
			}
			return MzCam.hoodSet.TryGetValue((cls == null) ? "" : cls, out at);
		}

		/// <summary>
		/// Picks the hood point in M's space from, in order, a mod-set point, the CarHood mesh
		/// search, then a ray probe onto the colliders. hoodReady is set at once so this runs once
		/// per ride, and the default point stays when no usable collider exists.
		/// </summary>
		private void Hood(Transform M)
		{
			this.hoodReady = true;
			this.hoodLocal = new Vector3(0f, 1.3f, 1.2f);
			this.vehLen = 4f;
			this.hoodLook = false;
			Vector3 modPoint;
			if (this.veh != null && this.veh.EntityClass != null && MzCam.HoodSet(this.veh.EntityClass.entityClassName, out modPoint))
			{
				this.hoodLocal = modPoint;
				this.hoodLook = true;
				this.hoodLookDir = new Vector3(0f, -0.12f, 1f).normalized;
				Log.Out("[PellavioCam:Core] hood view at " + this.hoodLocal.ToString("F2") + " (set by the vehicle mod)");
				return;
			}
			// Solid non-wheel colliders merge into one box in M's space; each collider's two
			// extreme world corners are mapped through M and boxed again.
			Collider[] colliders = this.veh.GetComponentsInChildren<Collider>(true);
			bool boxed = false;
			Bounds bounds = default(Bounds);
			foreach (Collider collider in colliders)
			{
				if (!(collider == null) && !collider.isTrigger && !(collider is WheelCollider))
				{
					Bounds worldBox = collider.bounds;
					Vector3 min = M.InverseTransformPoint(worldBox.min);
					Vector3 max = M.InverseTransformPoint(worldBox.max);
					Bounds box = new Bounds((min + max) * 0.5f, Vector3.zero);
					box.Encapsulate(min);
					box.Encapsulate(max);
					if (!boxed)
					{
						bounds = box;
						boxed = true;
					}
					else
					{
						bounds.Encapsulate(box);
					}
				}
			}
			if (!boxed)
			{
				return;
			}
			// vehLen is the box length clamped to 1.5 to 20 m; CarHood may replace it with a
			// mesh-based length.
			this.vehLen = Mathf.Clamp(bounds.size.z, 1.5f, 20f);
			// Some class names skip the car search; otherwise the probe runs only when CarHood
			// finds no windscreen.
			if (this.veh.EntityClass.entityClassName.Contains("F117") || !this.CarHood(M, bounds))
			{
				// The probe sits 22 percent of the length back from the front; a ray cast down
				// from 1 m above the box finds the nearest surface, and the camera goes 0.3 m
				// above it. With no hit, the height is 70 percent up the box; a box from z -2 to 2
				// gives z = 1.12.
				float probeZ = bounds.max.z - 0.22f * bounds.size.z;
				float hoodY = bounds.min.y + 0.7f * bounds.size.y;
				Vector3 origin = M.TransformPoint(new Vector3(0f, bounds.max.y + 1f, probeZ));
				float nearest = float.MaxValue;
				foreach (Collider collider in colliders)
				{
					RaycastHit hit;
					if (!(collider == null) && !collider.isTrigger && !(collider is WheelCollider) && collider.Raycast(new Ray(origin, -M.up), out hit, bounds.size.y + 2f) && hit.distance < nearest)
					{
						nearest = hit.distance;
						hoodY = M.InverseTransformPoint(hit.point).y;
					}
				}
				this.hoodLocal = new Vector3(0f, hoodY + 0.3f, probeZ);
				Log.Out("[PellavioCam:Core] hood view at " + this.hoodLocal.ToString("F2") + " (vehicle " + bounds.size.ToString("F2") + ")");
			}
		}

		/// <summary>
		/// Finds the windscreen base from a front-to-back height profile of the centre strip.
		/// Vertices of readable, enabled meshes are mapped into M's space; LOD copies are skipped
		/// unless MzMesh.NotReadable allows MzLod1, and wheels, lights and mirrors are skipped.
		/// Every vertex widens the extents, and those within 0.25 m of the centre line feed the
		/// profile. Returns false when no rise is found.
		/// </summary>
		private bool CarHood(Transform M, Bounds cb)
		{
			List<Vector3> strip = new List<Vector3>();
			float minZ = float.MaxValue;
			float maxZ = float.MinValue;
			float minY = float.MaxValue;
			float maxY = float.MinValue;
			int meshCount = 0;
			foreach (MeshFilter meshFilter in this.veh.GetComponentsInChildren<MeshFilter>(false))
			{
				if (!meshFilter.name.StartsWith("MzLod") || (meshFilter.name == "MzLod1" && MzMesh.NotReadable(meshFilter.transform.parent)))
				{
					Mesh mesh = meshFilter.sharedMesh;
					if (!(mesh == null) && mesh.isReadable)
					{
						Renderer rend = meshFilter.GetComponent<Renderer>();
						if (!(rend == null) && rend.enabled)
						{
							string meshName = meshFilter.name.ToLowerInvariant();
							if (!meshName.Contains("wheel") && !meshName.Contains("tire") && !meshName.Contains("tyre") && !meshName.Contains("glow") && !meshName.Contains("light") && !meshName.Contains("mirror"))
							{
								Matrix4x4 toM = M.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
								Vector3[] vertices = mesh.vertices;
								meshCount++;
								foreach (Vector3 vert in vertices)
								{
									Vector3 p = toM.MultiplyPoint3x4(vert);
									if (p.z < minZ)
									{
										minZ = p.z;
									}
									if (p.z > maxZ)
									{
										maxZ = p.z;
									}
									if (p.y < minY)
									{
										minY = p.y;
									}
									if (p.y > maxY)
									{
										maxY = p.y;
									}
									if (p.x <= 0.25f && p.x >= -0.25f)
									{
										strip.Add(p);
									}
								}
							}
						}
					}
				}
			}
			// Mesh extents set the length when a mesh was read and has depth; otherwise the
			// collider box cb is used.
			Bounds bounds = (meshCount > 0 && maxZ > minZ) ? new Bounds(new Vector3(0f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f), new Vector3(1f, maxY - minY, maxZ - minZ)) : cb;
			this.vehLen = Mathf.Clamp(bounds.size.z, 1.5f, 20f);
			// One bin per 0.05 m from the front: a 4 m body gives 81 bins, each holding its
			// highest strip vertex or negative infinity.
			int bins = Mathf.CeilToInt(bounds.size.z / 0.05f) + 1;
			float[] tops = new float[bins];
			for (int j = 0; j < bins; j++)
			{
				tops[j] = float.NegativeInfinity;
			}
			foreach (Vector3 p in strip)
			{
				int bin = Mathf.RoundToInt((bounds.max.z - p.z) / 0.05f);
				if (bin >= 0 && bin < bins && p.y > tops[bin])
				{
					tops[bin] = p.y;
				}
			}
			// Each bin takes the highest value within two bins either side, which fills small
			// gaps.
			float[] filled = new float[bins];
			for (int k = 0; k < bins; k++)
			{
				float top = float.NegativeInfinity;
				for (int l = Mathf.Max(0, k - 2); l <= Mathf.Min(bins - 1, k + 2); l++)
				{
					top = Mathf.Max(top, tops[l]);
				}
				filled[k] = top;
			}
			tops = filled;
			// With no readable mesh, the point sits 82 percent up the collider box and 36 percent
			// back from its front.
			if (meshCount == 0)
			{
				this.hoodLocal = new Vector3(0f, bounds.min.y + 0.82f * bounds.size.y, bounds.max.z - 0.36f * bounds.size.z);
				this.hoodLook = true;
				this.hoodLookDir = new Vector3(0f, -0.12f, 1f).normalized;
				Log.Out(string.Concat(new string[]
				{
					"[PellavioCam:Core] car hood view at ",
					this.hoodLocal.ToString("F2"),
					" (meshes not readable: from the collider box ",
					bounds.size.ToString("F2"),
					")"
				}));
				return true;
			}
			// The search skips the front 10 percent plus six bins and stops before 75 percent of
			// the bins. It takes the first bin where the top rises over 0.1 m within 0.3 m and
			// over 0.22 m within 0.6 m; for 81 bins it checks bins 14 to 59.
			int frontSkip = Mathf.Max(1, Mathf.RoundToInt(0.1f * bounds.size.z / 0.05f));
			int baseBin = -1;
			for (int m = frontSkip + 6; m < bins - 12; m++)
			{
				if (m < (int)(0.75f * (float)bins) && !float.IsInfinity(tops[m]) && !float.IsInfinity(tops[m + 6]) && !float.IsInfinity(tops[m + 12]) && tops[m + 6] - tops[m] > 0.1f && tops[m + 12] - tops[m] > 0.22f)
				{
					baseBin = m;
					break;
				}
			}
			if (baseBin < 0)
			{
				return false;
			}
			// The camera goes 0.25 m ahead of the windscreen base, never into the skipped front
			// part, and 0.22 m above the highest bonnet point within two bins.
			int camBin = Mathf.Max(frontSkip, baseBin - 5);
			float bonnetY = tops[camBin];
			for (int n = camBin - 2; n <= camBin + 2; n++)
			{
				if (n >= 0 && n < bins && !float.IsInfinity(tops[n]))
				{
					bonnetY = Mathf.Max(bonnetY, tops[n]);
				}
			}
			if (float.IsInfinity(bonnetY))
			{
				return false;
			}
			this.hoodLocal = new Vector3(0f, bonnetY + 0.22f, bounds.max.z - (float)camBin * 0.05f);
			this.hoodLook = true;
			this.hoodLookDir = new Vector3(0f, -0.12f, 1f).normalized;
			Log.Out(string.Concat(new string[]
			{
				"[PellavioCam:Core] car hood view at ",
				this.hoodLocal.ToString("F2"),
				" (windscreen base ",
				(bounds.max.z - (float)baseBin * 0.05f).ToString("F2"),
				" m, bonnet top ",
				bonnetY.ToString("F2"),
				" m, ",
				meshCount.ToString(),
				" meshes)"
			}));
			return true;
		}

		/// <summary>
		/// Keeps the view fixed to the airframe and turns third-person input into offsets. Yaw is
		/// the change since the last frame, and pitch3P is zeroed after each read so every value is
		/// a fresh delta. A new vehicle or seat, or a Restore, resets the offsets, and input is
		/// ignored for 0.6 s. Yaw stays within ±150 degrees and pitch within -60 to 80; without
		/// vp_FPCamera the last offsets are used.
		/// </summary>
		private Quaternion AirLook(Vector3 forward, Vector3 up)
		{
			vp_FPCamera fpCam = this.ply.vp_FPCamera;
			if (fpCam != null)
			{
				if (this.airLookVeh != this.veh || this.airLookSeat != this.seatNow || float.IsNaN(this.airLastYaw))
				{
					this.airLookVeh = this.veh;
					this.airLookSeat = this.seatNow;
					MzCam.airYaw = 0f;
					MzCam.airPitch = 0f;
					this.airLastYaw = fpCam.yaw3P;
					this.airLookT0 = Time.time;
					Log.Out("[PellavioCam:Core] first person in an aircraft: view fixed to the airframe, looking down the nose");
				}
				float dYaw = Mathf.DeltaAngle(this.airLastYaw, fpCam.yaw3P);
				float dPitch = fpCam.pitch3P;
				this.airLastYaw = fpCam.yaw3P;
				fpCam.pitch3P = 0f;
				if (Time.time - this.airLookT0 < 0.6f)
				{
					dYaw = 0f;
					dPitch = 0f;
				}
				MzCam.airYaw = Mathf.Clamp(MzCam.airYaw + dYaw, -150f, 150f);
				MzCam.airPitch = Mathf.Clamp(MzCam.airPitch - dPitch, -60f, 80f);
			}
			return Quaternion.LookRotation(forward, up) * Quaternion.Euler(-MzCam.airPitch, MzCam.airYaw, 0f);
		}

		/// <summary>
		/// Undoes every view effect and resets each flag, so a second call changes nothing.
		/// nearSaved is cleared even when no camera is found to take the old near plane.
		/// </summary>
		private void Restore()
		{
			this.airLastYaw = float.NaN;
			this.ShowHead();
			if (this.headHidden && this.head != null)
			{
				this.head.localScale = this.headScale;
			}
			this.headHidden = false;
			if (this.nearSaved >= 0f)
			{
				Camera camera = (this.ply != null && this.ply.playerCamera != null) ? this.ply.playerCamera : Camera.main;
				if (camera != null)
				{
					camera.nearClipPlane = this.nearSaved;
				}
			}
			this.nearSaved = -1f;
			MzCam.FirstPersonActive = false;
			if (this.iconsOff)
			{
				XUiC_OnScreenIcons.ShowIcons = this.iconsWas;
				this.iconsOff = false;
			}
		}

		/// <summary>
		/// Depth-first, parent before children, returning the first transform named exactly n, t
		/// included, or null.
		/// </summary>
		private static Transform FindDeep(Transform t, string n)
		{
			if (t.name == n)
			{
				return t;
			}
			for (int i = 0; i < t.childCount; i++)
			{
				Transform found = MzCam.FindDeep(t.GetChild(i), n);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// Draws the view name for 1.5 s after a switch, only in repaint events and never in a
		/// gunner seat. The style and its one-pixel texture are rebuilt, with the old texture
		/// destroyed, when MzUiStyle.Sig changes; MzUiStyle.K scales size and padding when
		/// MzUiStyle.Present is set.
		/// </summary>
		private void OnGUI()
		{
			if (this.veh == null || this.gunnerSeat || Time.time > this.noteUntil || Event.current.type != EventType.Repaint)
			{
				return;
			}
			MzUiStyle.Refresh();
			if (this.note != null && this.noteSig != MzUiStyle.Sig)
			{
				if (this.bg != null)
				{
					UnityEngine.Object.Destroy(this.bg);
				}
				this.note = null;
			}
			if (this.note == null)
			{
				bool present = MzUiStyle.Present;
				float scale = present ? MzUiStyle.K : 1f;
				this.noteSig = MzUiStyle.Sig;
				this.bg = new Texture2D(1, 1);
				this.bg.SetPixel(0, 0, present ? MzUiStyle.Panel : new Color(0.05f, 0.06f, 0.07f, 0.62f));
				this.bg.Apply();
				this.note = new GUIStyle(GUI.skin.label)
				{
					fontSize = Mathf.RoundToInt((float)(present ? 18 : 13) * scale),
					alignment = TextAnchor.MiddleCenter,
					normal = 
					{
						background = this.bg,
						textColor = (present ? MzUiStyle.Text : new Color(0.92f, 0.93f, 0.95f, 1f))
					},
					padding = new RectOffset(Mathf.RoundToInt(12f * scale), Mathf.RoundToInt(12f * scale), Mathf.RoundToInt(5f * scale), Mathf.RoundToInt(5f * scale))
				};
				if (present && MzUiStyle.Font != null)
				{
					this.note.font = MzUiStyle.Font;
				}
			}
			string label = "Camera: " + MzCam.Names[MzCam.mode] + "   (L)";
			Vector2 size = this.note.CalcSize(new GUIContent(label));
			// The label is centred horizontally, 96 px above the bottom edge times the same scale
			// factor.
			GUI.Label(new Rect(((float)Screen.width - size.x) * 0.5f, (float)Screen.height - size.y - 96f * (MzUiStyle.Present ? MzUiStyle.K : 1f), size.x, size.y), label, this.note);
		}

		private void OnDestroy()
		{
			this.Restore();
			if (this.bg != null)
			{
				UnityEngine.Object.Destroy(this.bg);
			}
		}

		/// <summary>
		/// True only on frames where first person was drawn.
		/// </summary>
		public static bool FirstPersonActive;

		/// <summary>
		/// Vehicle class names this camera handles.
		/// </summary>
		public HashSet<string> classes = new HashSet<string>();

		/// <summary>
		/// Index into Names, 0 to 3; static, so it outlasts rides and instances.
		/// </summary>
		private static int mode;

		private int eyeLogged = -99;

		/// <summary>
		/// Marks that the bird distance was set, or that the one-time hood rotation was applied.
		/// </summary>
		private bool birdInit;

		private bool hoodLook;

		private Vector3 hoodLookDir;

		private readonly List<Renderer> hidR = new List<Renderer>();

		private readonly List<UnityEngine.Rendering.ShadowCastingMode> hidM = new List<UnityEngine.Rendering.ShadowCastingMode>();

		/// <summary>
		/// Vehicle length in metres, 1.5 to 20; sets the bird distance and the look-ahead.
		/// </summary>
		private float vehLen = 4f;

		private float birdDist = 12f;

		private bool gunnerSeat;

		private EntityVehicle airLookVeh;

		internal static float airYaw;

		internal static float airPitch;

		private int airLookSeat = -9;

		private float airLookT0;

		private float airLastYaw = float.NaN;

		/// <summary>
		/// Saved near clip plane; negative means none is saved.
		/// </summary>
		private float nearSaved = -1f;

		private EntityVehicle veh;

		private EntityPlayerLocal ply;

		/// <summary>
		/// Current seat; -2 means none seen this ride.
		/// </summary>
		private int seatNow = -2;

		private Transform head;

		private Vector3 headScale;

		private bool headHidden;

		private bool scaleResetLogged;

		private float nextHeadCheck;

		private Vector3 hoodLocal;

		private bool hoodReady;

		private float noteUntil;

		private GUIStyle note;

		private Texture2D bg;

		internal static EntityVehicle RideVeh;

		private string noteSig = "";

		/// <summary>
		/// Vehicle whose compass marker this component hid.
		/// </summary>
		private EntityVehicle navHid;

		private bool iconErr;

		/// <summary>
		/// Meaningful only while iconsOff is true.
		/// </summary>
		private bool iconsWas = true;

		private bool iconsOff;

		private static readonly string[] Names = new string[]
		{
			"Third person",
			"First person",
			"Hood",
			"Bird's eye"
		};

		private static Dictionary<string, Vector3> hoodSet;

		/// <summary>
		/// -1 until the assembly scan runs, then 0 or 1.
		/// </summary>
		private static int witosCam = -1;
	}
}
