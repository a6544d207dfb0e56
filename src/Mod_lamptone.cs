/*
 * Every two seconds, scans nearby vehicles whose class is listed in MzCoreReg.Classes and adjusts
 * their shared lamp materials once. Too-bright lamp emission is scaled down, and white glossy
 * transparent covers are turned into a faint dark tint. Renderers named MzFlare get an MzFlare
 * component. Each frame, that component turns the quad toward the camera and fades it by how
 * directly the camera looks down the beam. Since the edits go to shared materials, every renderer
 * using those materials changes too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
  /// <summary>
  /// Tones the lamps of our vehicles. Two parts.
  ///
  /// 1. GLOW: lamp renderers (named PopGlow/HeadlampGlow/TaillampGlow, or under
  ///    HeadLights/Lights) whose emission is brighter than 0.15 up front or 0.6 at
  ///    the back get their emission scaled down to that, colour kept. Brake and
  ///    reverse lamps stay as they are. Each material once.
  ///
  /// 2. COVERS: on every renderer, a transparent Standard material that is white,
  ///    alpha 0.2 and gloss 0.92 (a lamp cover) is made clear with a faint dark tint.
  /// </summary>
  public class MzLampTone : MonoBehaviour
  {
    /// <summary>
    /// Holds entity ids, not entity references, so a vehicle marked done is never scanned again.
    /// </summary>
    readonly HashSet<int> done = new HashSet<int>();       // entity already toned
    /// <summary>
    /// Holds shared materials already checked for glow, across all vehicles. A material is added
    /// before its properties are tested, so one rejected once is never looked at again.
    /// </summary>
    readonly HashSet<Material> seen = new HashSet<Material>();
    static readonly Color CoverNew = new Color(0.06f, 0.06f, 0.06f, 0.14f);
    const float CoverGloss = 0.95f;
    int covers;
    float next;
    public const float HeadMax = 0.15f;
    public const float TailMax = 0.6f;
    int toned;
    bool logged, coverLogged;

    void Update()
    {
      if (Time.time < next) return;
      // Throttles the scan to one pass every two seconds.
      next = Time.time + 2f;
      World w = GameManager.Instance != null ? GameManager.Instance.World : null;
      if (w == null || w.Entities == null) return;
      EntityPlayerLocal me = w.GetPrimaryPlayer();
      if (me == null) return;
      try
      {
        foreach (Entity e in w.Entities.list)
        {
          EntityVehicle v = e as EntityVehicle;
          if (v == null || done.Contains(v.entityId)) continue;
          if (v.EntityClass == null || !MzCoreReg.Classes.Contains(v.EntityClass.entityClassName)) continue;
          // Compares squared distances, so vehicles farther than 200 m are skipped until they come
          // closer.
          if ((v.position - me.position).sqrMagnitude > 200f * 200f) continue;
          int before = toned;
          // A vehicle stays pending while no lamp renderer is found. Once the game clock passes
          // 120 s, it is marked done after its next scan, with or without lamps.
          if (Tone(v.transform) > 0 || Time.time > 120f) done.Add(v.entityId);
          // Only the first toning is logged, so the count covers the first vehicle alone.
          if (toned > before && !logged)
          {
            logged = true;
            Log.Out("[PellavioCore] lamp glow toned down for daylight (head " + HeadMax +
              ", tail " + TailMax + "): " + (toned - before) + " materials on " + v.EntityClass.entityClassName);
          }
          if (covers > 0 && !coverLogged)
          {
            coverLogged = true;
            Log.Out("[PellavioCore] lamp covers made clear: " + covers + " materials (first on " +
              v.EntityClass.entityClassName + ")");
          }
        }
      }
      catch (System.Exception ex)
      {
        Log.Warning("[PellavioCore] lamp tone: " + ex.Message);
        // After an error, scanning pauses for 30 seconds instead of 2.
        next = Time.time + 30f;
      }
    }

    /// <summary>The number of lamp renderers found on the vehicle; the vehicle is
    /// done once any is found or two minutes have passed.</summary>
    int Tone(Transform root)
    {
      int found = 0;
      foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
      {
        // Flare quads are skipped for both the cover and the glow passes.
        if (r.name.StartsWith("MzFlare"))
        {
          // flare quads get their own camera-facing component
          if (r.GetComponent<MzFlare>() == null) r.gameObject.AddComponent<MzFlare>();
          continue;
        }
        // The name checks below are prefix matches, so names such as HeadlampGlow_L also count.
        string rn = r.name;
        bool lampish = rn.StartsWith("PopGlow") || rn.StartsWith("HeadlampGlow") || rn.StartsWith("TaillampGlow");
        if (!lampish)
        {
          // lamps not named as such: anything under HeadLights/Lights
          for (Transform t = r.transform; t != null && t != root; t = t.parent)
            if (t.name == "Lights" && t.parent != null && t.parent.name == "HeadLights") { lampish = true; break; }
        }
        if (lampish)
          found++;
        // COVERS: white, transparent, smooth -> clear with a faint tint
        foreach (Material m in r.sharedMaterials)
        {
          if (m == null || m.shader == null || m.shader.name != "Standard") continue;
          // Only materials whose _Mode property rounds to 2 are treated as covers.
          if (!m.HasProperty("_Mode") || Mathf.RoundToInt(m.GetFloat("_Mode")) != 2) continue;
          Color c = m.color;
          if (c.r < 0.99f || c.g < 0.99f || c.b < 0.99f) continue;
          if (Mathf.Abs(c.a - 0.2f) > 0.005f) continue;         // only the known 0.2 cover
          if (!m.HasProperty("_Glossiness") || Mathf.Abs(m.GetFloat("_Glossiness") - 0.92f) > 0.005f) continue;
          m.color = CoverNew;
          m.SetFloat("_Glossiness", CoverGloss);
          covers++;
        }
        if (lampish)
        {
          // brake and reverse lamps keep their glow; emission maps are left alone
          if (rn.IndexOf("Brake", System.StringComparison.OrdinalIgnoreCase) < 0 &&
              rn.IndexOf("Reverse", System.StringComparison.OrdinalIgnoreCase) < 0)
            foreach (Material lm in r.sharedMaterials)
              if (lm != null && seen.Add(lm) && lm.HasProperty("_EmissionColor") &&
                lm.IsKeywordEnabled("_EMISSION") &&
                (!lm.HasProperty("_EmissionMap") || lm.GetTexture("_EmissionMap") == null))
              {
                string mn = lm.name;
                if (mn.IndexOf("Brake", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    mn.IndexOf("Reverse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                  continue;
                // Tail in either the renderer or the material name selects the 0.6 cap; anything
                // else gets 0.15.
                float max = rn.IndexOf("Tail", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                  mn.IndexOf("Tail", System.StringComparison.OrdinalIgnoreCase) >= 0 ? TailMax : HeadMax;
                Color ec = lm.GetColor("_EmissionColor");
                float hot = Mathf.Max(ec.r, Mathf.Max(ec.g, ec.b));
                if (hot <= max) continue;
                // Scaling all channels by one factor keeps the hue. For example, (1.2, 0.6, 0.3)
                // with the 0.15 cap has hot 1.2 and factor 0.125, which gives (0.15, 0.075,
                // 0.0375).
                Color nc = ec * (max / hot);          // brightness down, colour kept
                nc.a = ec.a;
                lm.SetColor("_EmissionColor", nc);
                toned++;
              }
        }
      }
      return found;
    }
  }

  /// <summary>
  /// A camera-facing flare on our spotlights: bright when the camera looks into
  /// the beam, hidden only behind the vehicle's own body. Drawn additively through
  /// a property block, so no game mesh is changed.
  /// </summary>
  public class MzFlare : MonoBehaviour
  {
    static Material mat;
    Quaternion beam0;
    Vector3 scale0;
    Renderer rr;
    MaterialPropertyBlock pb;
    float shown;
    Transform veh;

    void Start()
    {
      // The rest rotation and scale are stored here because LateUpdate overwrites both every
      // frame; the beam direction is rebuilt from beam0 instead of the current rotation.
      beam0 = transform.localRotation;
      scale0 = transform.localScale;
      rr = GetComponent<Renderer>();
      pb = new MaterialPropertyBlock();
      EntityVehicle ev = GetComponentInParent<EntityVehicle>();
      veh = ev != null ? ev.transform : transform.root;
      // mat is static, so the first flare's material becomes the one shared additive copy for all
      // flares.
      if (mat == null)
      {
        // copy the renderer's material and swap in an additive particle shader
        Shader add = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
        if (add != null && rr.sharedMaterial != null)
        {
          mat = new Material(rr.sharedMaterial);
          mat.shader = add;
        }
      }
      if (mat != null) rr.sharedMaterial = mat;
    }

    void LateUpdate()
    {
      Camera cam = Camera.main;
      if (cam == null || rr == null) return;
      Transform be = transform.parent;
      // The beam is the quad's original forward axis, carried by the parent's current rotation.
      Vector3 beam = (be != null ? be.rotation : Quaternion.identity) * beam0 * Vector3.forward;
      Vector3 to = cam.transform.position - transform.position;
      float dist = to.magnitude;
      if (dist < 0.01f) return;
      to /= dist;
      // Dot products of 0.34 or less give 0, and a dot of 1 gives 1. For a dot of 0.67 the value
      // is 0.5, which squares to 0.25.
      float seen = Mathf.Clamp01((Vector3.Dot(beam, to) - 0.34f) / 0.66f);
      seen *= seen;                                                  // the flare is bright on axis only
      if (seen > 0f && dist > 1.5f)
      {
        // Only the vehicle's own body hides the flare; any other hit does not.
        RaycastHit hit;
        // The ray starts 0.15 m out along the camera direction and runs to 0.2 m short of the
        // camera, or of 60 m when the camera is farther. Within 1.5 m no ray is cast.
        if (Physics.Raycast(transform.position + to * 0.15f, to, out hit,
            Mathf.Min(dist, 60f) - 0.2f, ~0, QueryTriggerInteraction.Ignore) &&
            hit.transform != null && hit.transform.IsChildOf(veh))
          seen = 0f;
      }
      // Fades at 6 units per second, so going from hidden to full takes about 0.17 s.
      shown = Mathf.MoveTowards(shown, seen, Time.deltaTime * 6f);
      transform.rotation = Quaternion.LookRotation(-to, cam.transform.up);
      // Size ranges from 0.6 to 1.0 of the rest scale with brightness. It is then multiplied by 1
      // + dist/25, capped at 3: double at 25 m and triple from 50 m on.
      transform.localScale = scale0 * (0.6f + 0.4f * shown) * Mathf.Clamp(1f + dist / 25f, 1f, 3f);
      rr.GetPropertyBlock(pb);
      // The tint goes through the property block, so the shared material itself is never changed
      // per flare.
      pb.SetColor("_TintColor", new Color(0.55f, 0.52f, 0.46f, 0.5f) * shown);
      rr.SetPropertyBlock(pb);
      // The renderer is turned off once the fade falls to 0.01 or below.
      rr.enabled = shown > 0.01f;
    }
  }
}
