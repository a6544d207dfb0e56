/*
 * Builds the sights and sounds that follow a bomb, using Unity particle systems, point lights and
 * line renderers that are all created in code at the moment of impact. Blast is the only entry
 * point. It spawns the fireball, the smoke column, the shock ring and the debris at once, starts
 * the ground fires 1.6 s later, and delays the camera shake by the time sound takes to travel.
 * Materials come from the mod's asset bundle when they exist (the volume-lit flipbook path chosen
 * by Vol); otherwise procedurally drawn textures are used, and each material is built once and
 * cached in static fields. Update ages the shock rings, the shake and the fires, and every spawned
 * root transform is registered so that it shifts with the floating world origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor {
/// <summary>
/// Awake stores one scene instance in inst, and that instance does the per-frame work. The static
/// entry points do nothing until such an instance exists.
/// </summary>
public class MzAirFx : MonoBehaviour {
    /// <summary>
    /// Set only by Awake. Blast and OnOrigin check it for null, so blasts that come before the
    /// component exists are skipped without any message.
    /// </summary>
    private static MzAirFx inst;
    /// <summary>
    /// Cached sprite smoke material. smokeLooked records that a build was attempted, so a missing
    /// shader is searched for only once.
    /// </summary>
    private static Material smokeMat;
    private static bool smokeLooked;
    /// <summary>
    /// Shock rings that are still expanding. Update walks the list backwards so it can remove
    /// finished entries during the loop.
    /// </summary>
    private readonly List<Ring> rings = new List<Ring>();
    private readonly List<Blaze> blazes = new List<Blaze>();
    /// <summary>
    /// Current shake: the amplitude is metres of camera offset, and shakeT and shakeLen are elapsed
    /// and total seconds. Amplitude 0 means no shake.
    /// </summary>
    private float shakeAmp;
    private float shakeT, shakeLen;
    /// <summary>
    /// PreCull stores the offset it added and the camera it moved here, so PostRender can remove
    /// exactly that offset from exactly that camera.
    /// </summary>
    private Vector3 shakeOff;
    private Camera shaken;

    // effect objects that have to shift with the floating origin
    private static readonly List<Transform> tracked = new List<Transform>();
    /// <summary>
    /// Origin position as of the last shift. OnOrigin subtracts the new origin from it to get the
    /// distance every tracked object must move.
    /// </summary>
    private static Vector3 lastOrigin;
    /// <summary>
    /// Counts logged origin shifts so that only the first twenty are written to the log.
    /// </summary>
    private static int shifts;
    // loads materials, meshes and sounds up front instead of on the first blast
    private static bool warmed;
    /// <summary>
    /// Builds every lazily created asset ahead of time, so the first real blast does not stall on
    /// shader searches, texture generation or bundle loads.
    /// </summary>
    public static void Prewarm() {
        // warmed is set before the try, so a prewarm that throws is never tried again; the
        // individual loaders still run on demand later.
        if (warmed) return;
        warmed = true;
        try {
            Vol(); SmokeMat(); GlowMat(); FireMat();
            Rocks(); MzAirSnd.Load();
        } catch (Exception e) { Log.Warning("[PellavioAir] prewarm: " + e.Message); }
    }

    // five flattened, subdivided icosahedra for the rock debris
    private static Mesh[] rocks;
    /// <summary>
    /// Shared material for all rock meshes. It is created inside Rocks, and Debris reads it only
    /// after Rocks has returned non-null.
    /// </summary>
    private static Material rockMat;
    private static bool rockLooked;
    /// <summary>
    /// Registers the shake hooks with every camera's render callbacks and listens for origin
    /// shifts. It also records the starting origin, which the first shift delta depends on.
    /// </summary>
    private void Awake() {
        inst = this;
        // These two handlers come as a pair: PreCull moves the camera and PostRender moves it
        // back. OnDestroy removes both.
        Camera.onPreCull += PreCull;
        Camera.onPostRender += PostRender;
        lastOrigin = Origin.position;
        Origin.OriginChanged += OnOrigin;
    }

    // everything that moves a frame after spawn goes through here
    public static void Track(Transform t) {
        if (t == null) return;
        tracked.Add(t);
        Origin.particleSystemTs.Add(t);
    }

    /// <summary>
    /// Moves every tracked root and every ring centre by the change in origin, so effects keep
    /// their place in the world. For example, an origin that goes from (500,0,0) to (1500,0,0)
    /// gives a delta of (-1000,0,0), and an effect at x=10 ends up at x=-990.
    /// </summary>
    private static void OnOrigin(Vector3 newOrigin) {
        Vector3 dOffset = lastOrigin - newOrigin;
        lastOrigin = newOrigin;
        // A call that does not actually move the origin touches nothing and logs nothing.
        if (dOffset == Vector3.zero) return;
        int moved = 0;
        // Walks backwards so that removing destroyed entries does not skip the next item.
        for (int i = tracked.Count - 1; i >= 0; i--) {
            Transform t = tracked[i];
            // A destroyed Unity object compares as false here even though the reference is not
            // null. Such entries are pruned, so effects that destroy themselves on a timer clean
            // up the list.
            if (!t) { tracked.RemoveAt(i); continue; }
            // Children are skipped because moving their parent already carries them. Moving them
            // as well would shift them twice.
            if (t.parent != null) continue;
            t.position += dOffset;
            moved++;
        }
        // Rings are redrawn every frame from their stored centre rather than from a transform, so
        // their centre must be shifted by hand.
        if (inst != null)
            foreach (Ring r in inst.rings)
                r.at += dOffset;
        // Post-increment: logging happens while shifts is 0 to 19, so at most twenty messages are
        // written.
        if (moved > 0 && shifts++ < 20)
            Log.Out("[PellavioAir] origin moved " + dOffset.magnitude.ToString("F0")
                + " m: " + moved + " of our objects moved with it");
    }

    private void OnDestroy() {
        Camera.onPreCull -= PreCull;
        Camera.onPostRender -= PostRender;
    }

    /// <summary>
    /// Spawns one explosion at a point in local (origin-relative) space. radius sets the spatial
    /// scale of most parts, and mult scales particle counts, sizes and intensities. Nothing happens
    /// while no instance exists.
    /// </summary>
    public static void Blast(Vector3 at, float radius, float mult) {
        if (inst == null) return;
        // Each effect has its own try so that one failing part, for example a missing material,
        // does not stop the rest from spawning.
        try { inst.Fireball(at, radius, mult); }
        catch (Exception e) { Log.Warning("[PellavioAir] fireball failed: " + e.Message); }

        try { inst.Smoke(at, mult); }
        catch (Exception e) { Log.Warning("[PellavioAir] smoke column failed: " + e.Message); }

        // Shock runs outside any try block, so an exception thrown there ends Blast before the
        // debris, fires and shake that follow.
        inst.Shock(at, radius, mult);

        try { inst.Debris(at, radius, mult); }
        catch (Exception e) { Log.Warning("[PellavioAir] debris failed: " + e.Message); }

        // fires start once the thrown dust has settled
        inst.StartCoroutine(inst.FiresLater(at, radius, mult));

        Camera cam = Camera.main;
        if (cam != null) {
            // Shake strength falls linearly to zero at reach = 12 × radius × mult. For example,
            // radius 10, mult 1 and a distance of 60 m give reach 120, strength 1.2 × 0.5 = 0.6, a
            // length of 1.2 s and a delay of 60/343 ≈ 0.17 s.
            float dist = Vector3.Distance(cam.transform.position, at);
            float reach = radius * 12f * mult;
            float strength = 1.2f * mult * Mathf.Clamp01(1f - dist / reach);
            // Cameras beyond reach, or so far that strength is 0.01 or less, get no shake at all.
            if (strength > 0.01f)
                inst.StartCoroutine(inst.ShakeLater(strength, 0.6f + 0.6f * mult, dist / MzAirSnd.SoundSpeed));
        }
    }

    /// <summary>
    /// Waits for the sound-travel delay and then starts the shake. Delays of 20 ms or less start at
    /// once.
    /// </summary>
    private System.Collections.IEnumerator ShakeLater(float a, float len, float delay) {
        if (delay > 0.02f) yield return new WaitForSeconds(delay);
        // A new shake replaces the running one only if it is stronger than what remains of it,
        // with the remaining amount taken as falling linearly to zero. For example, amplitude 1.0
        // halfway through its length counts as 0.5, so a new 0.6 wins. The Max guards against
        // division by zero when no shake has run yet.
        if (a > shakeAmp * (1f - shakeT / Mathf.Max(shakeLen, 0.01f))) {
            shakeAmp = a; shakeT = 0f; shakeLen = len;
        }
    }

    /// <summary>
    /// Creates the expanding ground ring and its flash light, then hands both to Update through a
    /// Ring entry. Both need the line material, and without it nothing is created.
    /// </summary>
    private void Shock(Vector3 at, float radius, float mult) {
        if (MzAirPlanes.LineMat() == null) return;
        GameObject go = new GameObject("PellavioF117Shock");
        go.transform.position = at;
        Track(go.transform);
        // Update writes 65 positions into this renderer every frame, so the point count passed
        // here must stay 65.
        LineRenderer lr = MzAirPlanes.Lr(go, "Ring", new Color(1f, 0.85f, 0.6f, 0.9f), 65);
        // The loop is closed by hand instead: Update's last point lands at the same angle as its
        // first.
        lr.loop = false;

        // brief ground light
        GameObject flashGo = new GameObject("Flash");
        flashGo.transform.SetParent(go.transform, false);
        // The flash is a child of the ring object, so it moves with origin shifts and is destroyed
        // together with it.
        flashGo.transform.localPosition = Vector3.up * 3f;
        Light flash = flashGo.AddComponent<Light>();
        flash.type = UnityEngine.LightType.Point;
        // Range grows with the blast radius and intensity grows with mult. Update drains intensity
        // at 20 per second, so at mult 1 the flash of 6 dies in 0.3 s.
        flash.range = radius * 3f; flash.intensity = 6f * mult;
        flash.color = new Color(1f, 0.7f, 0.35f);
        flash.shadows = LightShadows.None;

        // Radius eases from 3 m to 1.6 × radius and width shrinks from 2.5 × mult to 0.4, both
        // over 0.6 s in Update.
        rings.Add(new Ring { lr = lr, at = at, r0 = 3f, r1 = radius * 1.6f,
            w = 2.5f * mult, flash = flash });
    }

    /// <summary>
    /// Builds the tall dark column that rises for about twelve seconds. The sprite path is set
    /// first, and the volume path then overwrites selected values before VolFade rebuilds the alpha
    /// ramp.
    /// </summary>
    private void Smoke(Vector3 at, float mult) {
        Material mat = SmokeMat();
        if (mat == null) return;
        // The object is destroyed after 50 s. Emission lasts 12 s and particles live up to 30 s
        // (36 s on the volume path), so the last ones fade out by 48 s, before the object goes.
        ParticleSystem ps = Mk("PellavioF117Smoke", at, mat, 50f, 900, 0.3f);
        // Must run after SmokeMat, which is what sets sheetSmoke and decides whether this material
        // is the volume puff.
        Sheet(ps, sheetSmoke);
        ParticleSystem.MainModule main = ps.main;
        main.duration = 12f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(18f, 30f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(4.5f * mult, 10f * mult);
        main.startSize = new ParticleSystem.MinMaxCurve(9f * mult, 16f * mult);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.16f, 0.15f, 0.14f, 1f), new Color(0.34f, 0.32f, 0.3f, 1f));
        // A small negative gravity makes the smoke rise slowly on its own, on top of its start
        // speed.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.035f);
        float a = Vol() ? 1f : 1f;
        ParticleSystem.EmissionModule em = ps.emission;
        // The rate of 46 per second is shaped over the 12 s duration: full at the start, 75% at
        // the midpoint, 10% at the end.
        em.rateOverTime = new ParticleSystem.MinMaxCurve(46f * a,
            Curve(0f, 1f, .5f, .75f, 1f, .1f));
        // One burst 0.15 s after the start thickens the base. The count is cast to short, so mult
        // must keep it well below 32767.
        em.SetBursts(new ParticleSystem.Burst[] {
            new ParticleSystem.Burst(0.15f, (short)(60 * mult * a)),
        });
        // On the volume path the puffs are darker, live longer and grow more, because the volume
        // shader lights them itself.
        if (Vol()) {
            main.startLifetime = new ParticleSystem.MinMaxCurve(22f, 36f);
            main.startSize = new ParticleSystem.MinMaxCurve(8f * mult, 17f * mult);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.1f, 0.095f, 0.09f, 1f), new Color(0.22f, 0.21f, 0.2f, 1f));
        }
        ParticleSystem.ShapeModule shape = ps.shape;
        // Every cone in this class is rotated −90° about X so that it points up along world Y.
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 11f;
        shape.radius = 3.5f * mult;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
        sz.enabled = true;
        // Particles start at 55% of their start size, reach 110% at 30% of their life and end at
        // 230%.
        sz.size = new ParticleSystem.MinMaxCurve(1f,
            Curve(0f, 0.55f, .3f, 1.1f, 1f, 2.3f));
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        // Particles are born with a warm tint and turn grey after 10% of their life. Alpha rises
        // to 0.95 within 4% of life and then fades to zero.
        col.color = Grad(
            new[] { new Color(0.75f, 0.55f, 0.4f), new Color(0.8f, 0.8f, 0.8f), Color.white },
            new[] { 0f, 0.1f, 1f }, new[] { 0f, .95f, .8f, 0f }, new[] { 0f, .04f, .45f, 1f });
        // Adds turbulence proportional to mult and a slow spin of up to ±0.12 rad per second.
        Roll(ps, 1.7f * mult, 0.12f);
        ParticleSystem.ForceOverLifetimeModule fr = ps.forceOverLifetime;
        fr.enabled = true; fr.space = ParticleSystemSimulationSpace.World;
        // The positive X force in world space makes the column drift sideways as if in wind.
        fr.x = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
        if (Vol()) {
            // Only the drag term is used: a limit of 1000 with no dampening never clamps speed, so
            // particles just slow down steadily.
            ParticleSystem.LimitVelocityOverLifetimeModule lv = ps.limitVelocityOverLifetime;
            lv.enabled = true;
            lv.limit = 1000f; lv.dampen = 0f;
            lv.drag = new ParticleSystem.MinMaxCurve(0.2f);
            lv.multiplyDragByParticleSize = false; lv.multiplyDragByParticleVelocity = false;
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f * mult, 13f * mult);
            fr.x = new ParticleSystem.MinMaxCurve(0.12f, 0.4f);
            sz.size = new ParticleSystem.MinMaxCurve(1f,
                Curve(0f, 0.5f, .2f, 1.1f, 1f, 3.6f));
            col.color = Grad(
                new[] { new Color(0.42f, 0.31f, 0.22f), new Color(0.5f, 0.5f, 0.5f), Color.white },
                new[] { 0f, 0.1f, 1f }, new[] { 0f, .95f, .8f, 0f }, new[] { 0f, .04f, .45f, 1f });
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.2f, 0.19f, 0.18f, 1f), new Color(0.4f, 0.38f, 0.36f, 1f));
        }
        // Has to run after the last colour assignment above, because it rebuilds the gradient that
        // is current at that moment.
        VolFade(ps);
        ps.Play();
    }

    /// <summary>
    /// Builds five irregular rock meshes once and caches them. It returns null, and rock debris is
    /// skipped, when the Standard shader cannot be found; rockLooked stops that search from being
    /// repeated.
    /// </summary>
    private static Mesh[] Rocks() {
        if (rockLooked) return rocks;
        rockLooked = true;
        Shader sh = Shader.Find("Standard");
        if (sh == null) { Log.Warning("[PellavioAir] rock debris off: no Standard shader"); return null; }
        rockMat = new Material(sh);
        // near-black rock
        rockMat.color = new Color(0.17f, 0.15f, 0.13f);
        rockMat.SetFloat("_Glossiness", 0.08f);
        rockMat.SetFloat("_Metallic", 0f);
        rockMat.enableInstancing = true;
        // The twelve vertices of a regular icosahedron, built from the golden ratio.
        float phi = (1f + Mathf.Sqrt(5f)) / 2f;
        Vector3[] v = {
            new Vector3(-1,phi,0), new Vector3(1,phi,0), new Vector3(-1,-phi,0), new Vector3(1,-phi,0),
            new Vector3(0,-1,phi), new Vector3(0,1,phi), new Vector3(0,-1,-phi), new Vector3(0,1,-phi),
            new Vector3(phi,0,-1), new Vector3(phi,0,1), new Vector3(-phi,0,-1), new Vector3(-phi,0,1),
        };
        // Its twenty triangular faces, three vertex indices each.
        int[] ico = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2,
            10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
        // A fixed seed gives the same five rock shapes on every run.
        System.Random lcg = new System.Random(117);
        rocks = new Mesh[5];
        for (int r = 0; r < rocks.Length; r++) {
            List<Vector3> p = new List<Vector3>();
            // Each rock starts from the icosahedron projected onto the unit sphere.
            foreach (Vector3 x in v) p.Add(x.normalized);
            List<int> tri = new List<int>(ico);
            // The midpoint cache is per rock, because p is rebuilt for each rock.
            Dictionary<long, int> mid = new Dictionary<long, int>();
            List<int> nt = new List<int>();
            // One subdivision pass splits each face into four, turning 20 triangles into 80 and 12
            // vertices into 42.
            for (int t = 0; t < tri.Count; t += 3) {
                int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                int ab = Mid(a, b, p, mid), bc = Mid(b, c, p, mid), ca = Mid(c, a, p, mid);
                // Three corner triangles plus the centre triangle, keeping the winding of the
                // parent face.
                nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            // A per-rock squash: X stays 1, Y becomes 0.55–0.95 and Z becomes 0.65–1.05, so every
            // rock is flatter than it is wide.
            Vector3 band = new Vector3(1.0f, 0.55f + 0.4f * (float)lcg.NextDouble(),
                0.65f + 0.4f * (float)lcg.NextDouble());
            for (int i = 0; i < p.Count; i++) {
                // Each vertex gets its own radius of 0.62–1.12, then the 0.5 scale gives rocks
                // about one unit across. The jitter is applied to the shared vertices, so faces
                // stay joined.
                Vector3 pp = p[i] * (0.62f + 0.5f * (float)lcg.NextDouble());
                p[i] = new Vector3(pp.x * band.x, pp.y * band.y, pp.z * band.z) * 0.5f;
            }
            // Vertices are unrolled so that no triangle shares one with another.
            // RecalculateNormals then gives flat, faceted shading: 240 vertices for 80 triangles.
            Vector3[] verts = new Vector3[nt.Count];
            int[] tris = new int[nt.Count];
            for (int i = 0; i < nt.Count; i++) { verts[i] = p[nt[i]]; tris[i] = i; }
            Mesh m = new Mesh { name = "PellavioF117Rock" + r };
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            rocks[r] = m;
        }
        // With one subdivision pass this reports 80 triangles per shape.
        Log.Out("[PellavioAir] rock debris: " + rocks.Length + " shapes, "
            + (rocks[0].triangles.Length / 3) + " triangles each");
        return rocks;
    }

    /// <summary>
    /// Returns the index of the vertex halfway along edge a–b, creating it only the first time that
    /// edge is seen, so neighbouring faces share midpoints and the mesh stays closed.
    /// </summary>
    private static int Mid(int a, int b, List<Vector3> v, Dictionary<long, int> mid) {
        // The smaller index goes in the high 32 bits, so a–b and b–a produce the same key.
        long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        int i;
        if (mid.TryGetValue(key, out i)) return i;
        // The midpoint is pushed back onto the unit sphere before it is stored.
        v.Add(((v[a] + v[b]) * 0.5f).normalized);
        mid[key] = v.Count - 1;
        return v.Count - 1;
    }

    // rock debris, dark streamers with trails, thrown dust and fine grit
    private void Debris(Vector3 at, float R, float mult) {
        // Throws out four layers: mesh rocks with real collisions, invisible streamers trailing
        // dark puffs, crater dust and fine grit. Rocks need only Rocks(), the other three need a
        // smoke material, and grit needs the line material as well.
        Material mat = SmokeMat();
        Mesh[] meshes = Rocks();
        if (meshes != null) {
            // Raised 0.8 m so the rocks spawn above the ground they are meant to hit.
            ParticleSystem ps = Mk("PellavioF117Rocks", at + Vector3.up * 0.8f,
                rockMat, 14f, 260, (float)Math.PI);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
            // speed is a share of the blast radius
            main.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.5f, R * 1.7f);
            // Sizes scale the rock meshes, which are about one unit across, so rocks range from
            // 0.18 up to 0.85 × mult.
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.85f * mult);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.0f);
            // Random initial rotation on all three axes in radians (0 to 2π), so identical meshes
            // look different.
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.5f, 0.45f, 1f), Color.white);
            ParticleSystem.EmissionModule em = ps.emission;
            // All rocks leave at once: 110 at mult 1.
            em.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)(110 * mult)),
            });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A wide 58° cone throws rocks up and outwards. Together with speeds of R × 0.5 to R ×
            // 1.7 (5 to 17 m/s at radius 10) and full gravity, they land in a ring around the
            // blast.
            shape.angle = 58f;
            shape.radius = R * 0.07f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-7f, 7f);
            rot.y = new ParticleSystem.MinMaxCurve(-7f, 7f);
            rot.z = new ParticleSystem.MinMaxCurve(-7f, 7f);
            // real collision: pieces hit the terrain, bounce and come to rest
            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Medium;
            col.bounce = new ParticleSystem.MinMaxCurve(0.22f);
            col.dampen = new ParticleSystem.MinMaxCurve(0.45f);
            // No lifetime is lost on impact, so rocks rest on the ground until their 7–11 s
            // lifetime ends.
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(0f);
            // The collision sphere is 45% of the visual size, so rocks rest partly sunk into the
            // ground instead of hovering on their bounds.
            col.radiusScale = 0.45f;
            // ~0 selects every layer. Dynamic colliders are off, so only static geometry stops the
            // rocks.
            col.collidesWith = ~0;
            col.maxCollisionShapes = 128;
            col.enableDynamicColliders = false;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Rocks keep full size until 90% of their life and then shrink to nothing, so they
            // vanish instead of popping out.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                Curve(0f, 1f, .9f, 1f, 1f, 0f));
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
            // Mesh mode picks one of the five meshes for each particle. Local alignment keeps
            // their 3D rotation instead of facing the camera.
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.SetMeshes(meshes);
            rend.alignment = ParticleSystemRenderSpace.Local;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            rend.receiveShadows = true;
            ps.Play();
        }
        // Without a smoke material only the rocks are shown.
        if (mat == null) return;
        // invisible streamers that leave a trail of dark puffs
        ParticleSystem str = Mk("PellavioF117Streamers", at + Vector3.up * 1f, mat,
            12f, 60, (float)Math.PI);
        // Fifteen streamers per mult, fired faster and wider than the rocks (66° cone, R × 0.9 to
        // R × 2.1), falling under full gravity.
        ParticleSystem.MainModule sm = str.main;
        sm.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 4.6f);
        sm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.9f, R * 2.1f);
        sm.startSize = 0.3f; sm.gravityModifier = 1.0f;
        ParticleSystem.EmissionModule sem = str.emission;
        sem.SetBursts(new ParticleSystem.Burst[] {
            new ParticleSystem.Burst(0f, (short)(15 * mult)),
        });
        ParticleSystem.ShapeModule shs = str.shape;
        shs.shapeType = ParticleSystemShapeType.Cone;
        shs.angle = 66f;
        shs.radius = R * 0.05f;
        shs.rotation = new Vector3(-90f, 0f, 0f);
        // The streamers themselves are never drawn. Only the puffs their sub-emitter leaves behind
        // are visible.
        str.GetComponent<ParticleSystemRenderer>().enabled = false;
        // The trail system is a child of the streamers, so it goes when their 12 s destroy timer
        // fires.
        GameObject tailGo = new GameObject("Trail");
        tailGo.transform.SetParent(str.transform, false);
        ParticleSystem tail = tailGo.AddComponent<ParticleSystem>();
        // Stopped before it is configured, for the same reason as in Mk. It is started by its
        // parent as a sub-emitter, not played here.
        tail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule tm = tail.main;
        tm.duration = 5f; tm.loop = false; tm.playOnAwake = false;
        // World simulation with zero start speed leaves each puff hanging where the streamer was
        // when it was emitted.
        tm.simulationSpace = ParticleSystemSimulationSpace.World;
        tm.maxParticles = 1400;
        tm.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.4f);
        tm.startSpeed = 0f;
        // On the volume path the puffs are 40% larger but emitted at 14 instead of 26 per second,
        // so the trail reads as fewer, bigger clouds.
        tm.startSize = new ParticleSystem.MinMaxCurve(1.1f * mult * (Vol() ? 1.4f : 1f),
            2.4f * mult * (Vol() ? 1.4f : 1f));
        tm.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
        tm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.14f, 0.12f, 0.1f, 1f), new Color(0.3f, 0.26f, 0.22f, 1f));
        tm.gravityModifier = new ParticleSystem.MinMaxCurve(-0.01f);
        ParticleSystem.EmissionModule t2 = tail.emission;
        t2.rateOverTime = Vol() ? 14f : 26f;
        ParticleSystem.SizeOverLifetimeModule t3 = tail.sizeOverLifetime;
        t3.enabled = true;
        t3.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .5f, 1f, 2.4f));
        ParticleSystem.ColorOverLifetimeModule t4 = tail.colorOverLifetime;
        t4.enabled = true;
        // Puffs start warm and turn white by 12% of life. Their alpha starts lower on the volume
        // path and reaches zero at the end.
        t4.color = Grad(
            new[] { new Color(1f, 0.7f, 0.45f), Color.white, Color.white },
            new[] { 0f, 0.12f, 1f },
            new[] { Vol() ? 0.65f : 0.9f, Vol() ? 0.5f : 0.75f, 0f },
            new[] { 0f, 0.3f, 1f });
        ParticleSystemRenderer tr = tailGo.GetComponent<ParticleSystemRenderer>();
        tr.sharedMaterial = mat;
        tr.renderMode = ParticleSystemRenderMode.Billboard;
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.receiveShadows = false;
        tr.sortMode = ParticleSystemSortMode.Distance;
        Sheet(tail, sheetSmoke);
        VolFade(tail);
        // Birth sub-emitter: each streamer owns a trail from its spawn onwards. InheritNothing
        // keeps the trail from taking the streamer's colour, size or velocity.
        ParticleSystem.SubEmittersModule sub = str.subEmitters;
        sub.enabled = true;
        sub.AddSubEmitter(tail, ParticleSystemSubEmitterType.Birth,
            ParticleSystemSubEmitterProperties.InheritNothing);
        str.Play();

        // the dust the charge throws out of the crater
        if (Vol()) {
            // Volume ejecta: small, fast, dark clumps drawn as stretched billboards, each burst
            // following the last within 0.2 s.
            ParticleSystem ej = Mk("PellavioF117Ejecta", at + Vector3.up * 0.5f, mat, 8f, 500, 0.5f);
            // The dissolve curve rises from 0.05 to 0.6, so the clumps break up as they fly. No
            // heat curve is given, so they are not fire-lit.
            Flip(ej, volPuff, null, Curve(0f, .05f, .3f, .15f, 1f, .6f));
            ParticleSystem.MainModule ejm = ej.main;
            ejm.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3.6f);
            ejm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.5f, R * 1.45f);
            ejm.startSize = new ParticleSystem.MinMaxCurve(R * 0.035f, R * 0.085f);
            ejm.startRotation = 0f;
            ejm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.15f, 0.115f, 0.08f, 1f), new Color(0.33f, 0.27f, 0.2f, 1f));
            ejm.gravityModifier = 0.9f;
            ParticleSystem.EmissionModule eje = ej.emission;
            // At mult 1 the three bursts total 280, well within the cap of 500.
            eje.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)(150 * mult)),
                new ParticleSystem.Burst(0.07f, (short)(90 * mult)),
                new ParticleSystem.Burst(0.2f, (short)(40 * mult)),
            });
            ParticleSystem.ShapeModule ejs = ej.shape;
            ejs.shapeType = ParticleSystemShapeType.Cone;
            ejs.angle = 46f;
            ejs.radius = R * 0.14f;
            ejs.radiusThickness = 0.6f;
            ejs.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.LimitVelocityOverLifetimeModule ejl = ej.limitVelocityOverLifetime;
            ejl.enabled = true;
            ejl.limit = 1000f; ejl.dampen = 0f;
            ejl.drag = new ParticleSystem.MinMaxCurve(0.6f);
            // Drag here scales with velocity, so the fastest clumps are braked hardest and the
            // spray reads as a quick throw that then hangs.
            ejl.multiplyDragByParticleSize = false; ejl.multiplyDragByParticleVelocity = true;
            ParticleSystem.SizeOverLifetimeModule ejz = ej.sizeOverLifetime;
            ejz.enabled = true;
            ejz.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .6f, .3f, 1f, 1f, 2.2f));
            ParticleSystem.ColorOverLifetimeModule ejc = ej.colorOverLifetime;
            ejc.enabled = true;
            ejc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { .75f, .6f, .35f }, new[] { 0f, .5f, 1f });
            ParticleSystemRenderer ejr = ej.GetComponent<ParticleSystemRenderer>();
            // Stretched along velocity: length is 2.4 times the size plus 0.11 times the speed.
            // cameraVelocityScale 0 ignores camera motion.
            ejr.renderMode = ParticleSystemRenderMode.Stretch;
            ejr.lengthScale = 2.4f; ejr.velocityScale = 0.11f;
            ejr.cameraVelocityScale = 0f;
            ej.Play();
        } else {
            // Sprite ejecta: fewer but bigger puffs, softened by Roll instead of drag.
            ParticleSystem ej = Mk("PellavioF117Ejecta", at + Vector3.up * 0.5f, mat, 8f, 400, 0.5f);
            Sheet(ej, sheetSmoke);
            ParticleSystem.MainModule ejm = ej.main;
            ejm.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 4.4f);
            ejm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.45f, R * 1.25f);
            // Sizes are a share of the radius, 0.9 to 2.2 m at radius 10.
            ejm.startSize = new ParticleSystem.MinMaxCurve(R * 0.09f, R * 0.22f);
            ejm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.2f, 0.15f, 0.1f, 1f), new Color(0.36f, 0.29f, 0.21f, 1f));
            ejm.gravityModifier = 0.85f;
            ParticleSystem.EmissionModule eje = ej.emission;
            eje.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)(80 * mult)),
                new ParticleSystem.Burst(0.08f, (short)(40 * mult)),
            });
            ParticleSystem.ShapeModule ejs = ej.shape;
            ejs.shapeType = ParticleSystemShapeType.Cone;
            ejs.angle = 42f;
            ejs.radius = R * 0.14f;
            ejs.radiusThickness = 0.5f;
            ejs.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule ejz = ej.sizeOverLifetime;
            ejz.enabled = true;
            ejz.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .45f, .25f, 1f, 1f, 1.9f));
            ParticleSystem.ColorOverLifetimeModule ejc = ej.colorOverLifetime;
            ejc.enabled = true;
            ejc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 1f, .9f, 0f }, new[] { 0f, .55f, 1f });
            // Turbulence of R × 0.02, so bigger blasts churn their dust more.
            Roll(ej, R * 0.02f, 0.2f);
            ej.Play();
        }

        // fine grit on the line material
        if (MzAirPlanes.LineMat() != null) {
            // Tiny dark specks on the line material; 260 per mult are thrown out of a 64° cone and
            // fall under full gravity.
            ParticleSystem grit = Mk("PellavioF117Grit", at + Vector3.up * 0.5f,
                MzAirPlanes.LineMat(), 8f, 600, (float)Math.PI);
            ParticleSystem.MainModule gm = grit.main;
            gm.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 5f);
            gm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.5f, R * 1.6f);
            gm.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            gm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.07f, 0.06f, 0.05f, 1f), new Color(0.26f, 0.21f, 0.16f, 1f));
            gm.gravityModifier = 1f;
            ParticleSystem.EmissionModule ge = grit.emission;
            ge.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)(260 * mult)),
            });
            ParticleSystem.ShapeModule gs = grit.shape;
            gs.shapeType = ParticleSystemShapeType.Cone;
            gs.angle = 64f;
            gs.radius = R * 0.08f;
            gs.rotation = new Vector3(-90f, 0f, 0f);
            grit.Play();
        }
    }

    private System.Collections.IEnumerator FiresLater(Vector3 at, float radius, float mult) {
        // the floating origin may move while the dust settles: keep the world position
        Vector3 world = at + Origin.position;
        // On return at is rebuilt from the stored world position, so the fires land where the
        // blast was even if OnOrigin ran during the wait.
        yield return new WaitForSeconds(1.6f);
        at = world - Origin.position;
        // Any exception is caught and logged, so a failed fire does not stop the coroutine runner.
        try { Fires(at, radius, mult); }
        catch (Exception e) { Log.Warning("[PellavioAir] fire failed: " + e.Message); }
    }

    // the blaze with the volume flame material
    private void FiresVol(Vector3 at, float radius, float mult) {
        // The volume blaze lives 22 × (0.9 + 0.3 × mult) seconds: 26.4 s at mult 1. seed offsets
        // the Perlin flicker so separate blazes do not pulse together.
        Blaze bz = new Blaze { root = new GameObject("PellavioF117Fire"),
            life = FireSeconds * (0.9f + 0.3f * mult), seed = UnityEngine.Random.value * 100f };
        bz.root.transform.position = at;
        Track(bz.root.transform);
        // Ordinary flames fall within a disc of 0.2 × radius.
        float scatter = radius * 0.2f;
        // Eight flames per mult, rounded: 8 at mult 1, 4 at mult 0.5. mult at or below 0.0625
        // rounds to none.
        int n = Mathf.RoundToInt(8 * mult);
        AnimationCurve life = Curve(0f, .5f, .06f, 1f, .6f, .95f, .85f, .55f, 1f, .25f);
        for (int i = 0; i < n; i++) {
            // The last third of the flames, by integer division, are gusts. With n = 8 that is n/3
            // = 2, so i = 6 and 7 are gusts.
            bool gust = i >= n - n / 3;
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            // Gusts sit on a ring at 21–30% of the radius. The others use the square root of a
            // uniform value, which spreads them evenly over the disc's area instead of crowding
            // the centre.
            float r = gust ? UnityEngine.Random.Range(0.21f, 0.3f) * radius
                : Mathf.Sqrt(UnityEngine.Random.value) * scatter;
            // The first flame always sits at the exact centre.
            Vector2 o = i == 0 ? Vector2.zero
                : new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            Vector3 pos = at + new Vector3(o.x, 0f, o.y);
            RaycastHit hit;
            // Drops each flame onto whatever the downward cast hits between 12 m above and 48 m
            // below. With no hit the flame stays at blast height.
            if (MzAirPlanes.Cast(pos + Vector3.up * 12f, Vector3.down, 60f, null, out hit))
                pos = hit.point;
            // The central flame is 1.4 times the base size, gusts 0.45–0.8 and the rest 0.7–1.15.
            float size = i == 0 ? 1.4f
                : (gust ? UnityEngine.Random.Range(0.45f, 0.8f)
                : UnityEngine.Random.Range(0.7f, 1.15f));
            GameObject go = new GameObject("Flame");
            go.transform.SetParent(bz.root.transform, false);
            go.transform.position = pos + Vector3.up * 0.05f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.duration = bz.life;
            m.loop = false; m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // A small cap of 24, because each flame shows only a few large flipbook cards at a
            // time.
            m.maxParticles = 24;
            m.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 5.2f);
            m.startSpeed = 0f; m.startRotation = 0f; m.gravityModifier = 0f;
            // Start size follows the life curve over the system's duration. Flames born early are
            // small, they grow to full size by 6% of the blaze, and later ones shrink to 25% by
            // the end. Scale multiplies the whole curve without changing its shape.
            m.startSize = new ParticleSystem.MinMaxCurve(1f,
                Scale(life, 4.4f * mult * size), Scale(life, 7.2f * mult * size));
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.07f, 0.065f, 0.06f, 1f), new Color(0.14f, 0.13f, 0.12f, 1f));
            ParticleSystem.EmissionModule em = ps.emission;
            // 1.5 new cards per second, holding until 60% of the blaze, halving by 90% and
            // reaching zero at the end.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(1.5f,
                Curve(0f, 1f, .6f, 1f, .9f, .45f, 1f, 0f));
            // Two cards at once so the flame is visible from the first frame.
            em.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)2) });
            ParticleSystem.ShapeModule shape = ps.shape;
            // a disc
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.9f * mult * size;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            // Constant heat of 1.15 and no dissolve over the card's life, with the flipbook played
            // twice.
            Flip(ps, volFlame, Curve(0f, 1.15f, 1f, 1.15f), Curve(0f, 0f, 1f, 0f), 2);
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f,
                Curve(0f, .55f, .2f, 1f, .8f, .95f, 1f, .6f));
            ParticleSystem.ColorOverLifetimeModule co = ps.colorOverLifetime;
            co.enabled = true;
            co.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 0f, 1f, 1f, 0f }, new[] { 0f, .14f, .72f, 1f });
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            // Vertical billboards stay upright however steeply the camera looks down. The 0.46
            // pivot lifts each card by about half its size so the flame stands on the ground.
            rend.renderMode = ParticleSystemRenderMode.VerticalBillboard;
            rend.pivot = new Vector3(0f, 0.46f, 0f);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.sortMode = ParticleSystemSortMode.Distance;
            ps.Play();
            bz.flames.Add(ps);
            // Only the first three flames carry a light, which limits the number of point lights
            // per blaze.
            if (i < 3) {
                GameObject lg = new GameObject("Glow");
                lg.transform.SetParent(go.transform, false);
                lg.transform.localPosition = Vector3.up * 1.6f;
                Light l = lg.AddComponent<Light>();
                l.type = UnityEngine.LightType.Point;
                l.range = 20f * mult; l.intensity = 2.5f;
                l.color = new Color(1f, 0.52f, 0.18f);
                l.shadows = LightShadows.None;
                bz.lights.Add(l);
            }
        }
        // volume smoke rising over the flames
        ParticleSystem sm = Mk("PellavioF117FireSmoke", at + Vector3.up * 1.5f, volPuff,
            bz.life + 18f, 200, 0.4f);
        // The smoke object is destroyed 18 s after the blaze ends, so its 8–14 s particles finish
        // fading. Flip is applied after Mk to attach the puff flipbook and its custom data.
        Flip(sm, volPuff, null, null, 1, 0.6f);
        // Parented with the world position kept. From now on OnOrigin skips it, because moving the
        // blaze root carries it along.
        sm.transform.SetParent(bz.root.transform, true);
        ParticleSystem.MainModule mm = sm.main;
        mm.duration = bz.life;
        mm.startLifetime = new ParticleSystem.MinMaxCurve(8f, 14f);
        mm.startSpeed = new ParticleSystem.MinMaxCurve(4f, 8f);
        mm.startSize = new ParticleSystem.MinMaxCurve(3f * mult, 5.5f * mult);
        mm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.16f, 0.15f, 0.14f, 1f), new Color(0.3f, 0.285f, 0.27f, 1f));
        mm.gravityModifier = -0.03f;
        ParticleSystem.EmissionModule em2 = sm.emission;
        // The rate of 6.5 per second starts at half strength, peaks at 10% of the blaze and falls
        // to 15% at the end.
        em2.rateOverTime = new ParticleSystem.MinMaxCurve(6.5f,
            Curve(0f, .5f, .1f, 1f, .7f, .8f, 1f, .15f));
        ParticleSystem.ShapeModule sh = sm.shape;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = 9f; sh.radius = scatter * 0.7f;
        sh.rotation = new Vector3(-90f, 0f, 0f);
        // Drag only, with no clamp, so the 4–8 m/s start speed bleeds away and the smoke hangs
        // over the fire.
        ParticleSystem.LimitVelocityOverLifetimeModule lv = sm.limitVelocityOverLifetime;
        lv.enabled = true;
        lv.limit = 1000f; lv.dampen = 0f;
        lv.drag = new ParticleSystem.MinMaxCurve(0.25f);
        lv.multiplyDragByParticleSize = false; lv.multiplyDragByParticleVelocity = false;
        ParticleSystem.SizeOverLifetimeModule so2 = sm.sizeOverLifetime;
        so2.enabled = true;
        so2.size = new ParticleSystem.MinMaxCurve(1f,
            Curve(0f, .45f, .25f, 1.1f, 1f, 3.2f));
        ParticleSystem.ColorOverLifetimeModule co2 = sm.colorOverLifetime;
        co2.enabled = true;
        // Alpha peaks at only 0.42 before VolFade rebuilds the ramp, which keeps this smoke
        // lighter than the blast column.
        co2.color = Grad(
            new[] { new Color(0.55f, 0.4f, 0.3f), new Color(0.55f, 0.55f, 0.55f), Color.white },
            new[] { 0f, 0.15f, 1f }, new[] { 0f, .42f, 0f }, new[] { 0f, .1f, 1f });
        ParticleSystem.ForceOverLifetimeModule fr = sm.forceOverLifetime;
        fr.enabled = true; fr.space = ParticleSystemSimulationSpace.World;
        fr.x = new ParticleSystem.MinMaxCurve(0.12f, 0.4f);
        Roll(sm, 0.8f, 0.1f);
        VolFade(sm);
        sm.Play();
        // glowing embers rising from the fire
        Material gm = GlowMat();
        // Embers and the ground glow both need the additive glow material and are skipped without
        // it.
        if (gm != null) {
            ParticleSystem ep = Mk("PellavioF117Embers", at + Vector3.up * 0.6f, gm,
                bz.life + 6f, 300, (float)Math.PI);
            ep.transform.SetParent(bz.root.transform, true);
            ParticleSystem.MainModule em = ep.main;
            em.duration = bz.life;
            em.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 3.8f);
            em.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
            em.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            em.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.75f, 0.3f, 1f), new Color(1f, 0.42f, 0.1f, 1f));
            em.gravityModifier = -0.06f;
            ParticleSystem.EmissionModule ee = ep.emission;
            // 22 embers per second per mult, falling to 10% by the end of the blaze.
            ee.rateOverTime = new ParticleSystem.MinMaxCurve(22f * mult,
                Curve(0f, 1f, .6f, .9f, 1f, .1f));
            ParticleSystem.ShapeModule es = ep.shape;
            es.shapeType = ParticleSystemShapeType.Cone;
            es.angle = 16f; es.radius = scatter;
            es.rotation = new Vector3(-90f, 0f, 0f);
            // Strong, slow noise makes the embers wander as they rise instead of flying straight.
            ParticleSystem.NoiseModule en = ep.noise;
            en.enabled = true; en.strength = 1.6f;
            en.frequency = 0.5f; en.scrollSpeed = 0.6f;
            ParticleSystem.ColorOverLifetimeModule er = ep.colorOverLifetime;
            er.enabled = true;
            er.color = Grad(new[] { Color.white, new Color(1f, 0.35f, 0.1f) },
                new[] { 0f, 1f }, new[] { 0f, 1f, .8f, 0f }, new[] { 0f, .08f, .6f, 1f });
            ParticleSystemRenderer erd = ep.GetComponent<ParticleSystemRenderer>();
            erd.renderMode = ParticleSystemRenderMode.Stretch;
            erd.lengthScale = 1f; erd.velocityScale = 0.035f;
            ep.Play();
            // a local glow on the ground under the fire
            Vector3 hp = at;
            RaycastHit h;
            if (MzAirPlanes.Cast(at + Vector3.up * 12f, Vector3.down, 60f, null, out h)) hp = h.point;
            ParticleSystem gp = Mk("PellavioF117FireGlow", hp + Vector3.up * 0.35f, gm,
                bz.life + 3f, 40, (float)Math.PI);
            gp.transform.SetParent(bz.root.transform, true);
            ParticleSystem.MainModule gmn = gp.main;
            gmn.duration = bz.life;
            gmn.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            // Large flat cards (1.6 to 2.6 × scatter) with alpha of only 0.06–0.11, so overlapping
            // cards add up to a soft pool of light.
            gmn.startSpeed = 0f; gmn.startSize = new ParticleSystem.MinMaxCurve(scatter * 1.6f, scatter * 2.6f);
            gmn.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.42f, 0.1f, 0.06f), new Color(1f, 0.55f, 0.18f, 0.11f));
            ParticleSystem.EmissionModule gem = gp.emission;
            gem.rateOverTime = new ParticleSystem.MinMaxCurve(7f,
                Curve(0f, 1f, .6f, 1f, 1f, .15f));
            ParticleSystem.ShapeModule gsh = gp.shape;
            gsh.shapeType = ParticleSystemShapeType.Circle;
            gsh.radius = scatter * 0.5f; gsh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule gcl = gp.colorOverLifetime;
            gcl.enabled = true;
            gcl.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 0f, 1f, 0f }, new[] { 0f, .4f, 1f });
            gp.GetComponent<ParticleSystemRenderer>().renderMode =
                ParticleSystemRenderMode.HorizontalBillboard;
            gp.Play();
        }
        // The returned audio source is kept so TickFires can follow the flame envelope with its
        // volume and destroy it.
        bz.snd = MzAirSnd.Fire(at);
        blazes.Add(bz);
    }

    /// <summary>
    /// Returns a copy of the curve with its values and tangents multiplied by k, so the shape is
    /// unchanged and only its height differs. The original curve is not modified.
    /// </summary>
    private static AnimationCurve Scale(AnimationCurve c, float k) {
        Keyframe[] keys = c.keys;
        for (int i = 0; i < keys.Length; i++) {
            keys[i].value *= k;
            keys[i].inTangent *= k; keys[i].outTangent *= k;
        }
        return new AnimationCurve(keys);
    }

    /// <summary>
    /// Base blaze length of the fires (sprite and volume), which is then scaled by mult.
    /// </summary>
    public const float FireSeconds = 22f;

    // the blaze is several small flame cones with a few flickering lights
    private void Fires(Vector3 at, float radius, float mult) {
        // The volume path needs the optional flame material too. Without it the sprite flames are
        // used even when volume smoke is active.
        if (Vol() && volFlame != null) { FiresVol(at, radius, mult); return; }
        Material flame = FireMat();
        // No fire material means no fire at all: no lights and no sound.
        if (flame == null) return;
        Blaze bz = new Blaze { root = new GameObject("PellavioF117Fire"),
            life = FireSeconds * (0.9f + 0.3f * mult),
            seed = UnityEngine.Random.value * 100f };
        bz.root.transform.position = at;
        Track(bz.root.transform);
        float scatter = radius * 0.3f;
        // Six flames per mult, rounded. Flame 0 is at the centre, and the rest fall within a disc
        // of 0.3 × radius.
        int n = Mathf.RoundToInt(6 * mult);
        for (int i = 0; i < n; i++) {
            Vector2 o = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * scatter;
            Vector3 pos = at + new Vector3(o.x, 0f, o.y);
            RaycastHit hit;
            if (MzAirPlanes.Cast(pos + Vector3.up * 12f, Vector3.down, 60f, null, out hit))
                pos = hit.point;
            GameObject go = new GameObject("Flame");
            go.transform.SetParent(bz.root.transform, false);
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.duration = bz.life;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            // Sprite flames are short-lived (0.7–1.4 s) and emitted quickly at 16 per second,
            // unlike the volume flames' few long cards.
            main.startSize = new ParticleSystem.MinMaxCurve(1.4f * mult, 3.2f * mult);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2 * Mathf.PI);
            main.startColor = Color.white;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            // hot gas rises
            main.gravityModifier = -0.15f;
            main.playOnAwake = false;
            ParticleSystem.EmissionModule em = ps.emission;
            // Emission holds near full strength until 65% of the blaze and then falls to zero, so
            // the flames die with the blaze's light envelope.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(16f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.65f, 0.9f),
                    new Keyframe(1f, 0f)));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.9f * mult;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f),
                    new Keyframe(1f, 0.25f)));
            ParticleSystem.ColorOverLifetimeModule col =
                ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Colour goes from pale yellow through orange to deep red. Alpha fades in over the
            // first 12% of each particle's life and out at the end.
            g.SetKeys(new[] {
                new GradientColorKey(new Color(1f, 0.92f, 0.55f), 0f),
                new GradientColorKey(new Color(1f, 0.5f, 0.12f), 0.35f),
                new GradientColorKey(new Color(0.55f, 0.1f, 0.03f), 1f),
            }, new[] {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f),
                new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f),
            });
            col.color = g;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = flame;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Uses the fire atlas only if FireMat found one. Otherwise the plain smoke puff
            // texture is drawn in flame colours.
            Sheet(ps, sheetFire);
            ps.Play();
            bz.flames.Add(ps);
            if (i < 3) {
                GameObject lg = new GameObject("Glow");
                lg.transform.SetParent(go.transform, false);
                lg.transform.localPosition = Vector3.up * 1.5f;
                Light l = lg.AddComponent<Light>();
                l.type = UnityEngine.LightType.Point;
                l.range = 16f * mult;
                l.intensity = 2.5f;
                l.color = new Color(1f, 0.55f, 0.2f);
                l.shadows = LightShadows.None;
                bz.lights.Add(l);
            }
        }
        bz.snd = MzAirSnd.Fire(at);
        blazes.Add(bz);
    }

    // ---- sprite atlases --------------------------------------------------

    // a sprite atlas from the mod's bundle; null when it is missing, and the
    // callers keep their procedural sprites
    private static Texture2D Atlas(string name) {
        // Exceptions and missing assets are both logged, and either way the result is null.
        Texture2D t = null;
        try {
            t = DataLoader.LoadAsset<Texture2D>(
                "#@modfolder(BriteNor):Resources/mzair.unity3d?" + name);
        } catch (Exception e) { Log.Warning("[PellavioAir] " + name + ": " + e.Message); }
        if (t == null) Log.Warning("[PellavioAir] sprite atlas " + name
            + " not in the bundle: plain puffs are used");
        return t;
    }
    /// <summary>
    /// Set to true by SpriteSmoke and FireMat once their atlas has been loaded, and read by Sheet
    /// to turn on atlas animation. They stay false until those loaders have run.
    /// </summary>
    private static bool sheetSmoke, sheetFire;

    // ---- volume-sprite fireball ------------------------------------------

    // volume-lit flipbook materials from the mod's bundle; when the bundle or
    // the shader is missing or unsupported the sprite path is used instead
    private static Material volBurst, volPuff, volFlame;
    /// <summary>
    /// Set on the first Vol call, including when loading fails, so the bundle is asked only once
    /// per session.
    /// </summary>
    private static bool volLooked;
    // switches the volume path off
    public static bool VolOff;

    /// <summary>
    /// Decides, and caches, whether the volume path is active. The burst and puff materials are
    /// both required, and the burst material's shader must be supported on this machine.
    /// </summary>
    private static bool Vol() {
        if (!volLooked) {
            volLooked = true;
            try {
                Material b = DataLoader.LoadAsset<Material>(
                    "#@modfolder(BriteNor):Resources/mzair.unity3d?mzF117VolBurst");
                Material p = DataLoader.LoadAsset<Material>(
                    "#@modfolder(BriteNor):Resources/mzair.unity3d?mzF117VolPuff");
                // Only the burst material's shader is checked. The puff material shares the same
                // requirement through this gate.
                if (b != null && p != null && b.shader != null && b.shader.isSupported) {
                    volBurst = b; volPuff = p;
                    // The flame material is optional: if it fails, volume smoke still runs with
                    // sprite fires.
                    try { volFlame = DataLoader.LoadAsset<Material>(
                        "#@modfolder(BriteNor):Resources/mzair.unity3d?mzF117VolFlame"); }
                    catch (Exception) { volFlame = null; }
                    Log.Out("[PellavioAir] blast: volume flipbooks with six-way lighting ("
                        + b.shader.name + ")");
                } else {
                    Log.Warning("[PellavioAir] blast: volume shader "
                        + (b == null || p == null ? "not in the bundle" : "not supported here")
                        + ", using the sprite version");
                }
            } catch (Exception e) {
                Log.Warning("[PellavioAir] blast: volume materials failed (" + e.Message
                    + "), using the sprite version");
            }
        }
        // VolOff can be changed at any time to switch back to sprites; the loaded materials stay
        // cached.
        return volBurst != null && !VolOff;
    }

    // 8x8 flipbook per particle; heat and dissolve go to the shader through Custom1.xy
    private static void Flip(ParticleSystem ps, Material mat, AnimationCurve heat,
            AnimationCurve dissolve = null, int cycles = 1, float span = 1f) {
        // Puts a material on the 8 × 8 volume flipbook and feeds each particle's heat (x) and
        // dissolve (y) curves to the shader. The vertex streams list includes Custom1XY, which is
        // how those two values reach the vertex data.
        ParticleSystemRenderer ren = ps.GetComponent<ParticleSystemRenderer>();
        ren.sharedMaterial = mat;
        ren.SetActiveVertexStreams(volStreams);
        ParticleSystem.TextureSheetAnimationModule sa = ps.textureSheetAnimation;
        sa.enabled = true;
        sa.mode = ParticleSystemAnimationMode.Grid;
        sa.numTilesX = 8; sa.numTilesY = 8;
        sa.animation = ParticleSystemAnimationType.WholeSheet;
        // Frame progress runs linearly from 0 to span over each cycle, so span 0.6 plays only the
        // first 60% of the 64 frames.
        sa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 0f, 1f, span));
        sa.cycleCount = cycles;
        // Half of the particles are mirrored horizontally, which hides that they all share one
        // flipbook.
        sa.flipU = 0.5f;
        ParticleSystem.CustomDataModule cd = ps.customData;
        cd.enabled = true;
        cd.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
        cd.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 2);
        cd.SetVector(ParticleSystemCustomData.Custom1, 0,
            new ParticleSystem.MinMaxCurve(1f,
                heat ?? Curve(0f, 0f, 1f, 0f)));
        cd.SetVector(ParticleSystemCustomData.Custom1, 1,
            new ParticleSystem.MinMaxCurve(1f,
                dissolve ?? Curve(0f, 0f, .5f, 0f, 1f, .22f)));
    }

    // on the volume path the alpha ramp is rebuilt from its peak: hold, then a
    // long fade to zero
    private static void VolFade(ParticleSystem ps) {
        // Rebuilds the colour-over-lifetime alpha as a hold and a long fade, taken from the
        // existing gradient's peak. It does nothing off the volume path or when the module is
        // disabled, so it must run after the gradient has been assigned.
        if (!Vol()) return;
        ParticleSystem.ColorOverLifetimeModule co = ps.colorOverLifetime;
        if (!co.enabled) return;
        Gradient g = co.color.gradient;
        if (g == null) return;
        GradientAlphaKey[] ak = g.alphaKeys;
        // Finds the strongest alpha key and when it occurs.
        float best = 0f, bestT = 0f;
        for (int i = 0; i < ak.Length; i++)
            if (ak[i].alpha > best) { best = ak[i].alpha; bestT = ak[i].time; }
        // The fade-in is kept only when the gradient really starts low: a first key under half the
        // peak, with the peak after time zero.
        bool birth = ak.Length > 0 && ak[0].alpha < best * 0.5f && bestT > 1e-3f;
        Gradient n = new Gradient();
        // For Smoke's alphas 0, .95, .8, 0 at 0, .04, .45, 1, the result is 0 at 0, .95 at .04,
        // .589 at .4, .285 at .72 and 0 at 1. Without a fade-in the ramp starts at the peak.
        n.SetKeys(g.colorKeys, birth
            ? new[] { new GradientAlphaKey(ak[0].alpha, 0f), new GradientAlphaKey(best, bestT),
                new GradientAlphaKey(best * 0.62f, 0.4f), new GradientAlphaKey(best * 0.3f, 0.72f),
                new GradientAlphaKey(0f, 1f) }
            : new[] { new GradientAlphaKey(best, 0f), new GradientAlphaKey(best * 0.62f, 0.4f),
                new GradientAlphaKey(best * 0.3f, 0.72f), new GradientAlphaKey(0f, 1f) });
        co.color = n;
    }

    // 4x4 atlas, one pass through the cards per particle life; volume puffs
    // get their flipbook instead
    private static void Sheet(ParticleSystem ps, bool on) {
        // Volume puff systems get the flipbook instead of the 4 × 4 atlas. The check uses the
        // material Mk assigned, so Sheet must be called after Mk.
        if (Vol() && ps.GetComponent<ParticleSystemRenderer>().sharedMaterial == volPuff) {
            Flip(ps, volPuff, null, null, 1, 0.6f); return;
        }
        // Without a loaded atlas the particle keeps its single procedural texture.
        if (!on) return;
        ParticleSystem.TextureSheetAnimationModule sa = ps.textureSheetAnimation;
        sa.enabled = true;
        sa.mode = ParticleSystemAnimationMode.Grid;
        sa.numTilesX = 4; sa.numTilesY = 4;
        sa.animation = ParticleSystemAnimationType.WholeSheet;
        // Two constants: each particle gets a random frame from the whole 16-card sheet. The bound
        // stays just below 1 so the index never runs past the last card.
        sa.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.9999f);
        sa.cycleCount = 1;
        sa.flipU = 0.5f;
    }

    private static Material fireMat;
    private static bool fireLooked;
    // a copy of the sprite smoke material carrying the fire atlas
    private static Material FireMat() {
        // The fire material is derived from the sprite smoke material and draws after it in the
        // transparent queue.
        if (fireOverride != null) return fireOverride;
        if (fireLooked) return fireMat;
        fireLooked = true;
        Material smoke = SpriteSmoke();
        // With no smoke material, or with a smoke override, the smoke material itself is returned
        // and fireLooked is cleared, so a later call tries again.
        if (smoke == null || smokeOverride != null) { fireLooked = false; return smoke; }
        fireMat = new Material(smoke);
        // Queue 3060 is above smoke's 3050 and below the additive flash's 3070, which fixes their
        // drawing order.
        fireMat.renderQueue = 3060;
        Texture2D at = Atlas("mzf117_fx_fire");
        // sheetFire is set only when the fire atlas loads, and FireAddMat depends on it.
        if (at != null) { fireMat.mainTexture = at; sheetFire = true; }
        return fireMat;
    }

    // additive copy of the fire atlas for the overbright flash
    private static Material fireAddMat;
    private static bool fireAddLooked;
    /// <summary>
    /// Exists only when the fire atlas has loaded. Without it the overbright flash in Fireball is
    /// skipped, since a plain puff looks wrong when added on top.
    /// </summary>
    private static Material FireAddMat() {
        if (fireAddLooked) return fireAddMat;
        fireAddLooked = true;
        Material sprite = FireMat();
        Shader add = Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Standard Unlit");
        // fireAddLooked is already set, so a null result here is final.
        if (sprite == null || add == null || !sheetFire) return null;
        fireAddMat = new Material(add) {
            mainTexture = sprite.mainTexture,
        };
        fireAddMat.renderQueue = 3070;
        // Only the legacy particle shaders have _TintColor, so the tint is applied only when the
        // property exists.
        if (fireAddMat.HasProperty("_TintColor"))
            fireAddMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        return fireAddMat;
    }

    // point sprite for embers and the fire's glow
    private static Material glowMat;
    private static bool glowLooked;
    /// <summary>
    /// A 64 × 64 radial falloff for the additive glow, built once.
    /// </summary>
    private static Material GlowMat() {
        if (glowLooked) return glowMat;
        glowLooked = true;
        Shader add = Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Standard Unlit");
        if (add == null) return null;
        Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++) {
                // The +0.5 samples pixel centres, so the spot is symmetric. A pixel 16 px from the
                // centre gives k = 0.5, stored as 0.25 in every channel.
                float k = Mathf.Clamp01(1f - new Vector2(x - 32 + 0.5f, y - 32 + 0.5f).magnitude / 32f);
                t.SetPixel(x, y, new Color(k * k, k * k, k * k, k * k));
            }
        t.Apply();
        glowMat = new Material(add) { mainTexture = t };
        if (glowMat.HasProperty("_TintColor")) glowMat.SetColor("_TintColor",
            new Color(0.5f, 0.5f, 0.5f, 0.5f));
        Log.Out("[PellavioAir] glow material: own (" + add.name + ")");
        return glowMat;
    }

    /// <summary>
    /// Advances every blaze: it computes the light and sound envelope, flickers the lights, and
    /// destroys the sound and then the whole blaze on fixed delays after its life ends.
    /// </summary>
    private void TickFires(float dt) {
        for (int i = blazes.Count - 1; i >= 0; i--) {
            Blaze b = blazes[i];
            b.t += dt;
            // A blaze whose root was already destroyed is dropped.
            if (b.root == null) { blazes.RemoveAt(i); continue; }
            float u = b.t / b.life;
            // Ramps up over the first 5% of life, holds at 1, and after 65% fades linearly to zero
            // at the end. At u = 0.8, a = 0.2 / 0.35 ≈ 0.57.
            float a = u < .05f ? u / .05f : u > .65f ? Mathf.Clamp01((1f - u) / .35f) : 1f;
            // Each light flickers between 1.1 and 2.0 times the envelope. The k × 7.3 offset keeps
            // the three lights from pulsing in step.
            for (int k = 0; k < b.lights.Count; k++)
                if (b.lights[k] != null)
                    b.lights[k].intensity = a * (1.1f
                        + .9f * Mathf.PerlinNoise(b.seed + k * 7.3f, Time.time * 6f));
            // the crackle follows the same curve as the flames' light
            if (b.snd != null) b.snd.volume = MzAirSnd.BaseVol * a;
            // The sound source is destroyed 2 s after the blaze's life has ended.
            if (b.t >= b.life + 2f && b.snd != null) {
                UnityEngine.Object.Destroy(b.snd.gameObject);
                b.snd = null;
            }
            // The root, with its flames, smoke, embers and glow children, goes 18 s after the
            // blaze's life, giving lingering smoke time to fade.
            if (b.t >= b.life + 18f) {
                UnityEngine.Object.Destroy(b.root);
                blazes.RemoveAt(i);
            }
        }
    }

    private static Material smokeOverride;
    private static Material fireOverride;

    /// <summary>
    /// Smoke systems use the volume puff when the volume path is active and the sprite puff
    /// otherwise.
    /// </summary>
    private static Material SmokeMat() {
        if (!Vol()) return SpriteSmoke();
        return volPuff;
    }

    /// <summary>
    /// Builds the fallback smoke material once: a procedural puff texture, replaced by the bundle's
    /// atlas when it is present. A failed shader search is cached as null.
    /// </summary>
    private static Material SpriteSmoke() {
        if (smokeOverride != null) return smokeOverride;
        if (smokeLooked) return smokeMat;
        smokeLooked = true;
        // Tries a sequence of particle shaders and uses the first one found.
        Shader sh = Shader.Find("Sprites/Default")
            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
            ?? Shader.Find("Particles/Standard Unlit")
            ?? Shader.Find("Mobile/Particles/Alpha Blended");
        if (sh == null) { Log.Warning("[PellavioAir] smoke off: no particle shader"); return null; }
        const int size = 128;
        // Mipmapped, because the puff is seen from far away.
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        // one puff: a round body with a ragged, noisy edge
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                // u and v run from −0.5 to 0.5 across the texture, so r is 1 at the inscribed
                // circle's edge.
                float u = (x + 0.5f) / size - 0.5f, v = (y + 0.5f) / size - 0.5f;
                float r = Mathf.Sqrt(u * u + v * v) * 2f;
                // Three octaves of Perlin noise, weighted 0.55, 0.30 and 0.15, with offsets so the
                // octaves do not line up.
                float k = 0.55f * Mathf.PerlinNoise(x * 0.045f + 3.1f, y * 0.045f + 7.7f)
                        + 0.30f * Mathf.PerlinNoise(x * 0.110f + 11f, y * 0.110f + 5f)
                        + 0.15f * Mathf.PerlinNoise(x * 0.270f, y * 0.270f);
                // Noise pushes the edge in or out by up to about 0.17, which gives the ragged
                // outline.
                float inside = Mathf.Clamp01(1f - r - 0.35f * (k - 0.5f));
                // Opacity saturates once inside reaches 0.625 and is then thinned by the noise to
                // between 55% and 100%. At the centre with k = 0.5, alpha is 0.775.
                float a = Mathf.SmoothStep(0f, 1f, inside * 1.6f) * (0.55f + 0.45f * k);
                // a little self-shading
                float lit = 0.75f + 0.25f * k;
                t.SetPixel(x, y, new Color(lit, lit, lit, a));
            }
        }
        // Apply(true) builds the mipmaps from the drawn pixels.
        t.Apply(true);
        smokeMat = new Material(sh) { mainTexture = t };
        // Queue 3050 draws smoke before the fire materials at 3060 and 3070.
        smokeMat.renderQueue = 3050;
        Texture2D at = Atlas("mzf117_fx_smoke");
        // sheetSmoke is turned on only here, so Sheet animates the atlas only when it actually
        // loaded.
        if (at != null) { smokeMat.mainTexture = at; sheetSmoke = true; }
        Log.Out("[PellavioAir] smoke material: " + (sheetSmoke
            ? "own billow atlas" : "own puff") + " (" + sh.name + ")");
        return smokeMat;
    }

    /// <summary>
    /// Creates a tracked, stopped particle system at a local position with common defaults and
    /// schedules its destruction. Callers then set bursts or a rate, because the emission rate
    /// starts at zero.
    /// </summary>
    private static ParticleSystem Mk(string name, Vector3 at, Material mat,
            float destroyAfter, int max, float turn = (float)Math.PI) {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        Track(go.transform);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // stopped so the modules can be set before playing
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        // A one-second, non-looping default. Callers that emit over time set their own duration.
        main.duration = 1f; main.loop = false; main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max;
        // Each particle's start rotation is random in ±turn radians. A turn of 0 gives upright
        // cards, and π gives any angle.
        main.startRotation = new ParticleSystem.MinMaxCurve(-turn, turn);
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = 0f;
        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = mat;
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        rend.sortMode = ParticleSystemSortMode.Distance;
        // The destroy timer runs whatever the particles are doing, so destroyAfter must cover the
        // start delay, the duration and the longest lifetime.
        UnityEngine.Object.Destroy(go, destroyAfter);
        return ps;
    }

    /// <summary>
    /// Adds slow two-octave turbulence of the given strength and a random spin of ±spin radians per
    /// second to each particle.
    /// </summary>
    private static void Roll(ParticleSystem ps, float strength, float spin) {
        ParticleSystem.NoiseModule n = ps.noise;
        n.enabled = true; n.strength = strength;
        n.frequency = .25f; n.scrollSpeed = .4f; n.octaveCount = 2;
        n.quality = ParticleSystemNoiseQuality.Medium;
        // every particle spins slowly on its own
        ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
        rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-spin, spin);
    }

    /// <summary>
    /// The colour and alpha arrays are paired with their time arrays by index, so each pair must
    /// have the same length.
    /// </summary>
    private static Gradient Grad(Color[] c, float[] ct, float[] a, float[] at) {
        Gradient g = new Gradient();
        GradientColorKey[] ck = new GradientColorKey[c.Length];
        GradientAlphaKey[] ak = new GradientAlphaKey[a.Length];
        for (int i = 0; i < c.Length; i++) ck[i] = new GradientColorKey(c[i], ct[i]);
        for (int i = 0; i < a.Length; i++) ak[i] = new GradientAlphaKey(a[i], at[i]);
        g.SetKeys(ck, ak);
        return g;
    }

    /// <summary>
    /// Takes alternating time and value pairs: Curve(0, .4, 1, 1.9) means 0.4 at the start and 1.9
    /// at the end. A trailing odd value is ignored.
    /// </summary>
    private static AnimationCurve Curve(params float[] tv) {
        Keyframe[] k = new Keyframe[tv.Length / 2];
        for (int i = 0; i < k.Length; i++) k[i] = new Keyframe(tv[i * 2], tv[i * 2 + 1]);
        return new AnimationCurve(k);
    }

    /// <summary>
    /// Creates the first moments of the blast. Glow, shock disc and sparks come first on both
    /// paths; then either the volume burst, or sprite core, three fireball layers, additive flash,
    /// smoke ball, dust and haze. R is the blast radius, and counts and sizes scale from it and
    /// from mult.
    /// </summary>
    private void Fireball(Vector3 at, float R, float mult) {
        Material flame = FireMat(), glow = GlowMat(), mat = SmokeMat();
        if (glow != null) {
            // Eight large additive cards that fade within 0.25–0.5 s as the initial flash.
            ParticleSystem g = Mk("PellavioF117Glow", at + Vector3.up * 2f,
                glow, 2f, 12);
            ParticleSystem.MainModule gm = g.main;
            gm.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            gm.startSpeed = 0f;
            gm.startSize = new ParticleSystem.MinMaxCurve(R * 1.2f, R * 1.9f);
            gm.startColor = new Color(1f, 0.86f, 0.6f, 1f);
            ParticleSystem.EmissionModule ge = g.emission;
            ge.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)8) });
            ParticleSystem.ShapeModule gsh = g.shape;
            gsh.shapeType = ParticleSystemShapeType.Sphere;
            gsh.radius = R * 0.05f;
            ParticleSystem.ColorOverLifetimeModule gc = g.colorOverLifetime;
            gc.enabled = true;
            gc.color = Grad(new[] { Color.white, Color.white },
                new[] { 0f, 1f }, new[] { 1f, 0f }, new[] { 0f, 1f });
            g.Play();

            // the shock flash: a wide, quickly fading disc on the ground
            ParticleSystem r = Mk("PellavioF117BlastRing", at + Vector3.up * .6f, glow,
                2f, 4);
            // Two horizontal cards 3.2 × R wide that grow from 10% to full size as they fade over
            // 0.45 s.
            ParticleSystem.MainModule rm = r.main;
            rm.startLifetime = .45f; rm.startSpeed = 0f;
            rm.startSize = R * 3.2f;
            rm.startColor = new Color(1f, .9f, .75f, .55f);
            rm.startRotation = 0f;
            ParticleSystem.EmissionModule rp = r.emission;
            rp.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)2) });
            ParticleSystem.ShapeModule rsh = r.shape;
            // With the shape module off, every particle is emitted at the system's origin.
            rsh.enabled = false;
            ParticleSystem.SizeOverLifetimeModule rs = r.sizeOverLifetime;
            rs.enabled = true;
            rs.size = new ParticleSystem.MinMaxCurve(1f,
                Curve(0f, .1f, .35f, .75f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule rc = r.colorOverLifetime;
            rc.enabled = true;
            rc.color = Grad(new[] { Color.white, Color.white },
                new[] { 0f, 1f }, new[] { .9f, 0f }, new[] { 0f, 1f });
            r.GetComponent<ParticleSystemRenderer>().renderMode =
                ParticleSystemRenderMode.HorizontalBillboard;
            r.Play();

            // sparks
            ParticleSystem sp = Mk("PellavioF117Sparks", at + Vector3.up * 1f, glow,
                6f, 300);
            // 140 sparks per mult leave a hemisphere at R × 0.8 to R × 2.6 m/s and fall under
            // slightly more than normal gravity.
            ParticleSystem.MainModule spm = sp.main;
            spm.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            spm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.8f, R * 2.6f);
            spm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            spm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, .85f, .45f, 1f), new Color(1f, .55f, .15f, 1f));
            spm.gravityModifier = 1.1f;
            ParticleSystem.EmissionModule sem = sp.emission;
            sem.SetBursts(new[] { new ParticleSystem.Burst(0f,
                (short)(140f * mult)) });
            ParticleSystem.ShapeModule ssh = sp.shape;
            ssh.shapeType = ParticleSystemShapeType.Hemisphere;
            ssh.radius = R * 0.06f;
            ssh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.LimitVelocityOverLifetimeModule slv =
                sp.limitVelocityOverLifetime;
            // Speed above R × 0.6 is reduced by 3% of the excess each step, so fast sparks slow
            // down over their flight.
            slv.enabled = true; slv.dampen = 0.03f;
            slv.limit = R * 0.6f;
            ParticleSystem.ColorOverLifetimeModule sc = sp.colorOverLifetime;
            sc.enabled = true;
            sc.color = Grad(new[] { Color.white, new Color(1f, .5f, .2f) },
                new[] { 0f, 1f }, new[] { 1f, 1f, 0f }, new[] { 0f, .6f, 1f });
            ParticleSystemRenderer srn = sp.GetComponent<ParticleSystemRenderer>();
            srn.renderMode = ParticleSystemRenderMode.Stretch;
            srn.velocityScale = 0.035f; srn.lengthScale = 1.5f;
            sp.Play();
        }

        // Fireball sizes and speeds are based on 1.4 × R: 14 m at radius 10.
        float big = R * 1.4f;
        // The volume path replaces everything that follows and returns here.
        if (Vol()) { FireballVol(at, R, mult); return; }

        if (flame != null) {
            // the bright core of the blast
            ParticleSystem core = Mk("PellavioF117Core", at + Vector3.up * 1.5f, flame, 3f, 40);
            Sheet(core, sheetFire);
            ParticleSystem.MainModule cm = core.main;
            cm.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .6f);
            cm.startSpeed = new ParticleSystem.MinMaxCurve(big * .05f, big * .25f);
            cm.startSize = new ParticleSystem.MinMaxCurve(big * .26f, big * .44f);
            cm.startColor = new Color(1f, 1f, 1f, 1f);
            ParticleSystem.EmissionModule cem = core.emission;
            cem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)20) });
            ParticleSystem.ShapeModule csh = core.shape;
            csh.shapeType = ParticleSystemShapeType.Hemisphere;
            csh.radius = big * .05f;
            csh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule cc = core.colorOverLifetime;
            cc.enabled = true;
            cc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 1f, .9f, 0f }, new[] { 0f, .5f, 1f });
            core.Play();

            // three fireball layers: the main burst, a rising second burst and
            // a fast outer shell
            for (int k = 0; k < 3; k++) {
                // Three layers: k = 0 bursts out of a hemisphere, k = 1 starts 1.5 m higher and
                // rises, and k = 2 is a fast flat shell from a circle.
                ParticleSystem p = Mk("PellavioF117Fireball", at + Vector3.up *
                    (1.5f + (k == 1 ? 1.5f : 0f)), flame, 7f, 260);
                Sheet(p, sheetFire);
                ParticleSystem.MainModule m = p.main;
                ParticleSystem.EmissionModule em = p.emission;
                ParticleSystem.ShapeModule sh = p.shape;
                if (k == 0) {
                    m.startLifetime = new ParticleSystem.MinMaxCurve(1.3f, 2.5f);
                    m.startSpeed = new ParticleSystem.MinMaxCurve(big * .20f, big);
                    m.startSize = new ParticleSystem.MinMaxCurve(big * .24f, big * .46f);
                    // Fireball counts scale with the square root of mult, so mult 4 doubles them
                    // (95 becomes 190) instead of quadrupling them.
                    em.SetBursts(new[] { new ParticleSystem.Burst(0f,
                        (short)(95f * Mathf.Sqrt(mult))) });
                    sh.shapeType = ParticleSystemShapeType.Hemisphere;
                    sh.radius = big * .06f;
                    sh.rotation = new Vector3(-90f, 0f, 0f);
                } else if (k == 1) {
                    m.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.8f);
                    m.startSpeed = new ParticleSystem.MinMaxCurve(big * .35f, big * .85f);
                    m.startSize = new ParticleSystem.MinMaxCurve(big * .26f, big * .42f);
                    // Negative gravity lets the second layer climb as a rising ball.
                    m.gravityModifier = -0.16f;
                    em.SetBursts(new[] {
                        new ParticleSystem.Burst(.05f, (short)(45f * Mathf.Sqrt(mult))),
                        new ParticleSystem.Burst(.3f, (short)(20f * Mathf.Sqrt(mult))) });
                    sh.shapeType = ParticleSystemShapeType.Cone;
                    sh.angle = 20;
                    sh.radius = big * .1f;
                    sh.rotation = new Vector3(-90f, 0f, 0f);
                } else {
                    m.startLifetime = new ParticleSystem.MinMaxCurve(.9f, 1.7f);
                    m.startSpeed = new ParticleSystem.MinMaxCurve(big * .5f, big * 1.2f);
                    m.startSize = new ParticleSystem.MinMaxCurve(big * .14f, big * .26f);
                    em.SetBursts(new[] {
                        new ParticleSystem.Burst(0f, (short)(50f * Mathf.Sqrt(mult))) });
                    sh.shapeType = ParticleSystemShapeType.Circle;
                    sh.radius = big * .1f;
                    sh.rotation = new Vector3(-90f, 0f, 0f);
                }
                ParticleSystem.LimitVelocityOverLifetimeModule lv =
                    p.limitVelocityOverLifetime;
                lv.enabled = true;
                // The speed limit of 0.1 × big with 14% dampening brakes the outward burst
                // quickly, so the fireball swells and then holds.
                lv.dampen = 0.14f; lv.limit = big * .1f;
                ParticleSystem.SizeOverLifetimeModule so =
                    p.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f,
                    Curve(0f, .3f, .18f, 1f, 1f, 1.55f));
                ParticleSystem.ColorOverLifetimeModule cm2 =
                    p.colorOverLifetime;
                cm2.enabled = true;
                // Each fireball card goes from white through light grey to dark brown-grey, fading
                // out in the last 18% of its life, so flames turn into smoke.
                cm2.color = Grad(
                    new[] { Color.white, new Color(.95f, .9f, .85f),
                        new Color(.5f, .4f, .35f), new Color(.1f, .09f, .085f) },
                    new[] { 0f, .3f, .62f, 1f },
                    new[] { 1f, 1f, .9f, 0f }, new[] { 0f, .55f, .82f, 1f });
                Roll(p, big * .05f, .9f);
                p.Play();
            }
        }

        // The flash is added only when the fire atlas loaded, because FireAddMat returns null
        // otherwise.
        Material add = FireAddMat();
        if (add != null) {
            // a short overbright flash on the additive fire atlas
            ParticleSystem h = Mk("PellavioF117Heat", at + Vector3.up * 2f, add, 4f, 80);
            // Forces the atlas on, since this material exists only when the fire atlas did load.
            Sheet(h, true);
            ParticleSystem.MainModule hm = h.main;
            hm.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            hm.startSpeed = new ParticleSystem.MinMaxCurve(big * .2f, big * .85f);
            hm.startSize = new ParticleSystem.MinMaxCurve(big * .3f, big * .5f);
            hm.startColor = new Color(1f, .85f, .7f, .9f);
            ParticleSystem.EmissionModule he = h.emission;
            he.SetBursts(new[] { new ParticleSystem.Burst(0f,
                (short)(34f * Mathf.Sqrt(mult))) });
            ParticleSystem.ShapeModule hh = h.shape;
            hh.shapeType = ParticleSystemShapeType.Hemisphere;
            hh.radius = big * .06f;
            hh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.LimitVelocityOverLifetimeModule hl = h.limitVelocityOverLifetime;
            hl.enabled = true; hl.dampen = 0.14f; hl.limit = big * .1f;
            ParticleSystem.SizeOverLifetimeModule hs = h.sizeOverLifetime;
            hs.enabled = true;
            hs.size = new ParticleSystem.MinMaxCurve(1f,
                Curve(0f, .35f, .25f, 1f, 1f, 1.4f));
            ParticleSystem.ColorOverLifetimeModule hc = h.colorOverLifetime;
            hc.enabled = true;
            hc.color = Grad(new[] { Color.white, new Color(1f, .6f, .3f) },
                new[] { 0f, 1f }, new[] { 1f, .7f, 0f }, new[] { 0f, .4f, 1f });
            Roll(h, big * .05f, .9f);
            h.Play();
        }

        // Without a smoke material the blast ends with the flames.
        if (mat == null) return;
        // dark smoke billowing out of the fireball
        ParticleSystem ball = Mk("PellavioF117SmokeBall", at + Vector3.up * 2f, mat, 22f, 420, .35f);
        Sheet(ball, sheetSmoke);
        ParticleSystem.MainModule bm = ball.main;
        bm.startLifetime = new ParticleSystem.MinMaxCurve(9f, 17f);
        bm.startSpeed = new ParticleSystem.MinMaxCurve(R * .15f, R * .65f);
        bm.startSize = new ParticleSystem.MinMaxCurve(R * .3f, R * .58f);
        bm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.09f, .085f, .08f, 1f), new Color(.24f, .22f, .2f, 1f));
        bm.gravityModifier = -0.075f;
        ParticleSystem.EmissionModule be = ball.emission;
        // Three bursts at 0.25, 0.7 and 1.3 s keep the ball feeding smoke after the fireball
        // fades.
        be.SetBursts(new[] {
            new ParticleSystem.Burst(.25f, (short)(70f * mult)),
            new ParticleSystem.Burst(.7f, (short)(55f * mult)),
            new ParticleSystem.Burst(1.3f, (short)(40f * mult)),
        });
        ParticleSystem.ShapeModule bsh = ball.shape;
        bsh.shapeType = ParticleSystemShapeType.Hemisphere;
        bsh.radius = R * .24f;
        bsh.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.LimitVelocityOverLifetimeModule bl = ball.limitVelocityOverLifetime;
        bl.enabled = true; bl.dampen = 0.06f; bl.limit = R * .12f;
        ParticleSystem.SizeOverLifetimeModule bs = ball.sizeOverLifetime;
        bs.enabled = true;
        bs.size = new ParticleSystem.MinMaxCurve(1f,
            Curve(0f, .4f, .2f, 1f, 1f, 2.1f));
        ParticleSystem.ColorOverLifetimeModule bc = ball.colorOverLifetime;
        bc.enabled = true;
        bc.color = Grad(new[] { new Color(1f, .6f, .35f), Color.white, Color.white },
            new[] { 0f, .1f, 1f }, new[] { 0f, 1f, .8f, 0f }, new[] { 0f, .07f, .5f, 1f });
        Roll(ball, R * .045f, .15f);
        ball.Play();

        // ground dust pushed outwards by the blast
        ParticleSystem dust = Mk("PellavioF117Dust", at + Vector3.up * .8f, mat, 9f, 520, .5f);
        Sheet(dust, sheetSmoke);
        ParticleSystem.MainModule dm = dust.main;
        dm.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 6f);
        // Dust rushes out at R × 0.6 to R × 1.8 m/s from a low circle and is braked hard by the R
        // × 0.1 limit, forming a spreading ground ring.
        dm.startSpeed = new ParticleSystem.MinMaxCurve(R * .6f, R * 1.8f);
        dm.startSize = new ParticleSystem.MinMaxCurve(R * .18f, R * .4f);
        dm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.7f, .62f, .5f, 1f), new Color(.5f, .44f, .36f, 1f));
        dm.gravityModifier = -0.02f;
        ParticleSystem.EmissionModule dem = dust.emission;
        dem.SetBursts(new[] {
            new ParticleSystem.Burst(0f, (short)(150f * mult)),
            new ParticleSystem.Burst(.15f, (short)(70f * mult)),
        });
        ParticleSystem.ShapeModule dsh = dust.shape;
        dsh.shapeType = ParticleSystemShapeType.Circle;
        dsh.radius = R * .12f;
        dsh.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.LimitVelocityOverLifetimeModule dl = dust.limitVelocityOverLifetime;
        dl.enabled = true; dl.dampen = 0.07f; dl.limit = R * .1f;
        ParticleSystem.SizeOverLifetimeModule ds = dust.sizeOverLifetime;
        ds.enabled = true;
        ds.size = new ParticleSystem.MinMaxCurve(1f,
            Curve(0f, .4f, 1f, 1.9f));
        ParticleSystem.ColorOverLifetimeModule dc = dust.colorOverLifetime;
        dc.enabled = true;
        dc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
            new[] { 0f, .75f, .4f, 0f }, new[] { 0f, .1f, .6f, 1f });
        Roll(dust, R * .02f, .2f);
        dust.Play();

        // a thin, long-lived haze that lingers over the site
        ParticleSystem haze = Mk("PellavioF117Haze", at + Vector3.up * 1.5f, mat, 40f,
            200, .5f);
        Sheet(haze, sheetSmoke);
        ParticleSystem.MainModule hm2 = haze.main;
        // Starts after 2.5 s and emits for 14 s; with lifetimes up to 18 s the last haze fades by
        // 34.5 s, within the 40 s destroy timer.
        hm2.duration = 14f; hm2.startDelay = 2.5f;
        hm2.startLifetime = new ParticleSystem.MinMaxCurve(10f, 18f);
        hm2.startSpeed = new ParticleSystem.MinMaxCurve(.3f, 1.2f);
        hm2.startSize = new ParticleSystem.MinMaxCurve(R * .25f, R * .5f);
        hm2.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.3f, .28f, .26f, 1f), new Color(.5f, .47f, .43f, 1f));
        hm2.gravityModifier = -0.004f;
        ParticleSystem.EmissionModule hem = haze.emission;
        // Emits continuously at 7 per second per mult, not in bursts.
        hem.rateOverTime = 7f * mult;
        ParticleSystem.ShapeModule hsh = haze.shape;
        hsh.shapeType = ParticleSystemShapeType.Circle;
        hsh.radius = R * .45f;
        hsh.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.SizeOverLifetimeModule hsz = haze.sizeOverLifetime;
        hsz.enabled = true;
        hsz.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .6f, 1f, 1.6f));
        ParticleSystem.ColorOverLifetimeModule hzc = haze.colorOverLifetime;
        hzc.enabled = true;
        hzc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
            new[] { 0f, .3f, .2f, 0f }, new[] { 0f, .2f, .6f, 1f });
        Roll(haze, .5f, .08f);
        haze.Play();
    }

    // ---- volume blast ----------------------------------------------------

    private static readonly List<ParticleSystemVertexStream> volStreams =
        new List<ParticleSystemVertexStream> {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.UV2,
            ParticleSystemVertexStream.AnimBlend,
            ParticleSystemVertexStream.Custom1XY,
        };

    // three stacked volume bursts, then fire-lit puffs, ground dust and haze
    private void FireballVol(Vector3 at, float R, float mult) {
        // Three stacked volume bursts. Each holds only a couple of huge cards whose flipbook plays
        // the whole explosion.
        for (int k = 0; k < 3; k++) {
            // A turn of 0 keeps the flipbooks upright, because the animation has a fixed up
            // direction.
            ParticleSystem b = Mk("PellavioF117Burst", at, volBurst, 12f, 6, 0f);
            // Heat starts at 2, drops to 1.3 by 12% of life and settles at 1 by 40%, so the burst
            // is lit hot at first and then glows steadily.
            Flip(b, volBurst, Curve(0f, 2f, .12f, 1.3f, .4f, 1f, 1f, 1f),
                Curve(0f, 0f, .5f, 0f, 1f, .3f));
            ParticleSystem.MainModule bm = b.main;
            // The layers start 0.05 s apart, at 0, 0.05 and 0.1 s.
            bm.startDelay = 0.05f * k;
            bm.startLifetime = new ParticleSystem.MinMaxCurve(6.5f + k, 7.5f + k);
            bm.startSpeed = 0f;
            // Each later layer is 0.25 × R larger: 2 to 2.3 R for the first, 2.5 to 2.8 R for the
            // third.
            bm.startSize = new ParticleSystem.MinMaxCurve(R * (2f + .25f * k), R * (2.3f + .25f * k));
            bm.startColor = new Color(.17f, .16f, .15f, 1f);
            ParticleSystem.EmissionModule bem = b.emission;
            // The first layer emits two cards and the others one each, four in total against a cap
            // of 6.
            bem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(k == 0 ? 2 : 1)) });
            ParticleSystem.ShapeModule bsh = b.shape;
            bsh.shapeType = ParticleSystemShapeType.Circle;
            // A radius of 0 for k = 0 puts the first layer exactly at the centre, and the later
            // layers spread a little.
            bsh.radius = R * .07f * k;
            bsh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule bsz = b.sizeOverLifetime;
            bsz.enabled = true;
            bsz.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .9f, 1f, 1.2f));
            ParticleSystem.ColorOverLifetimeModule bco = b.colorOverLifetime;
            bco.enabled = true;
            bco.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 1f, 1f, 0f }, new[] { 0f, .7f, 1f });
            ParticleSystemRenderer brd = b.GetComponent<ParticleSystemRenderer>();
            // Lifts each card by about half its size so the burst sits on the ground instead of
            // being centred in it.
            brd.pivot = new Vector3(0f, 0.46f, 0f);
            // Gives each layer a different sorting offset so the three layers keep a stable
            // drawing order.
            brd.sortingFudge = -2f * k;
            VolFade(b);
            b.Play();
        }

        // Dark puffs from the fireball's surface: 22, 14 and 10 per mult over 1.2 s.
        ParticleSystem fp = Mk("PellavioF117FirePuffs", at + Vector3.up * 2f, volPuff, 20f, 200, .6f);
        // The heat curve lights them from the fire early on and goes cold by 30% of life, so they
        // become plain smoke.
        Flip(fp, volPuff, Curve(0f, 1f, .12f, .7f, .3f, 0f, 1f, 0f), null, 1, .6f);
        ParticleSystem.MainModule fpm = fp.main;
        fpm.startLifetime = new ParticleSystem.MinMaxCurve(7f, 13f);
        fpm.startSpeed = new ParticleSystem.MinMaxCurve(R * .2f, R * .8f);
        fpm.startSize = new ParticleSystem.MinMaxCurve(R * .45f, R * .85f);
        fpm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.1f, .095f, .09f, 1f), new Color(.2f, .19f, .18f, 1f));
        fpm.gravityModifier = -0.06f;
        ParticleSystem.EmissionModule fpe = fp.emission;
        fpe.SetBursts(new[] {
            new ParticleSystem.Burst(0f, (short)(22f * mult)),
            new ParticleSystem.Burst(.5f, (short)(14f * mult)),
            new ParticleSystem.Burst(1.2f, (short)(10f * mult)),
        });
        ParticleSystem.ShapeModule fps = fp.shape;
        fps.shapeType = ParticleSystemShapeType.Hemisphere;
        fps.radius = R * .15f;
        fps.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.LimitVelocityOverLifetimeModule fpl = fp.limitVelocityOverLifetime;
        fpl.enabled = true; fpl.dampen = 0.08f; fpl.limit = R * .1f;
        ParticleSystem.SizeOverLifetimeModule fpz = fp.sizeOverLifetime;
        fpz.enabled = true;
        fpz.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .55f, .25f, 1f, 1f, 1.7f));
        ParticleSystem.ColorOverLifetimeModule fpc = fp.colorOverLifetime;
        fpc.enabled = true;
        fpc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
            new[] { 0f, .95f, .8f, 0f }, new[] { 0f, .06f, .55f, 1f });
        Roll(fp, R * .03f, .08f);
        VolFade(fp);
        fp.Play();

        // The volume version of the ground dust uses fewer, larger puffs than the sprite version.
        ParticleSystem dust = Mk("PellavioF117Dust", at + Vector3.up * 1.2f, volPuff, 10f, 200, .5f);
        Flip(dust, volPuff, null, null, 1, .6f);
        ParticleSystem.MainModule dm = dust.main;
        dm.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 7f);
        dm.startSpeed = new ParticleSystem.MinMaxCurve(R * .6f, R * 1.8f);
        dm.startSize = new ParticleSystem.MinMaxCurve(R * .3f, R * .6f);
        dm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.44f, .38f, .29f, 1f), new Color(.3f, .255f, .2f, 1f));
        dm.gravityModifier = -0.01f;
        ParticleSystem.EmissionModule dem = dust.emission;
        dem.SetBursts(new[] {
            new ParticleSystem.Burst(0f, (short)(60f * mult)),
            new ParticleSystem.Burst(.15f, (short)(26f * mult)),
        });
        ParticleSystem.ShapeModule dsh = dust.shape;
        dsh.shapeType = ParticleSystemShapeType.Circle;
        dsh.radius = R * .12f;
        dsh.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.LimitVelocityOverLifetimeModule dl = dust.limitVelocityOverLifetime;
        dl.enabled = true; dl.dampen = 0.07f; dl.limit = R * .1f;
        ParticleSystem.SizeOverLifetimeModule ds = dust.sizeOverLifetime;
        ds.enabled = true;
        ds.size = new ParticleSystem.MinMaxCurve(1f, Curve(0f, .5f, 1f, 1.6f));
        ParticleSystem.ColorOverLifetimeModule dc = dust.colorOverLifetime;
        dc.enabled = true;
        dc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
            new[] { 0f, .8f, .45f, 0f }, new[] { 0f, .1f, .6f, 1f });
        dust.Play();

        // Like the sprite haze but sparser and larger. A 3 s delay, 14 s of emission and lifetimes
        // up to 20 s end by 37 s, within its 45 s timer.
        ParticleSystem haze = Mk("PellavioF117Haze", at + Vector3.up * 2f, volPuff, 45f, 80, .5f);
        Flip(haze, volPuff, null, null, 1, .6f);
        ParticleSystem.MainModule hm = haze.main;
        hm.duration = 14f; hm.startDelay = 3f;
        hm.startLifetime = new ParticleSystem.MinMaxCurve(12f, 20f);
        hm.startSpeed = new ParticleSystem.MinMaxCurve(.3f, 1.2f);
        hm.startSize = new ParticleSystem.MinMaxCurve(R * .5f, R * .9f);
        hm.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.3f, .28f, .26f, 1f), new Color(.5f, .47f, .43f, 1f));
        hm.gravityModifier = -0.004f;
        ParticleSystem.EmissionModule hem = haze.emission;
        hem.rateOverTime = 2.5f * mult;
        ParticleSystem.ShapeModule hsh = haze.shape;
        hsh.shapeType = ParticleSystemShapeType.Circle;
        hsh.radius = R * .4f;
        hsh.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.ColorOverLifetimeModule hc = haze.colorOverLifetime;
        hc.enabled = true;
        hc.color = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f },
            new[] { 0f, .4f, .25f, 0f }, new[] { 0f, .2f, .6f, 1f });
        haze.Play();
    }

    /// <summary>
    /// Once per frame this ages the shock rings, the shake and the fires, then ticks the other
    /// modules.
    /// </summary>
    private void Update() {
        float dt = Time.deltaTime;
        for (int i = rings.Count - 1; i >= 0; i--) {
            Ring r = rings[i];
            r.t += dt;
            if (r.lr == null) { rings.RemoveAt(i); continue; }
            // Each ring lasts 0.6 s, and u runs from 0 to 1 over that time.
            float u = Mathf.Clamp01(r.t / 0.6f);
            // Ease-out: at u = 0.5 the ring has already covered 75% of the distance from r0 to r1.
            float rad = Mathf.Lerp(r.r0, r.r1, 1f - (1f - u) * (1f - u));
            // Alpha fades linearly from 0.9 to zero over the ring's life.
            Color c = new Color(1f, 0.85f, 0.6f, 0.9f * (1f - u));
            r.lr.startColor = c; r.lr.endColor = c;
            r.lr.startWidth = r.lr.endWidth = Mathf.Lerp(r.w, 0.4f, u);
            // 65 points at steps of 2π/64, so point 64 lands on point 0 and closes the circle. The
            // ring is drawn 1 m above its centre.
            for (int k = 0; k < 65; k++) {
                float ang = k * Mathf.PI * 2f / 64f;
                r.lr.SetPosition(k, r.at + new Vector3(Mathf.Cos(ang) * rad, 1f, Mathf.Sin(ang) * rad));
            }
            // The flash loses 20 intensity per second, clamped at zero.
            if (r.flash != null)
                r.flash.intensity = Mathf.Max(0f, r.flash.intensity - dt * 20f);
            // The ring's parent object is destroyed when the expansion ends.
            if (u >= 1f) {
                UnityEngine.Object.Destroy(r.lr.transform.parent.gameObject);
                rings.RemoveAt(i);
            }
        }
        // The shake ends once its time runs out. PreCull does the actual offsetting.
        if (shakeAmp > 0f) {
            shakeT += dt;
            if (shakeT >= shakeLen) shakeAmp = 0f;
        }
        // Also drives the MzAirChute and MzAirHazard ticks, so those run only while this component
        // exists.
        TickFires(dt);
        MzAirChute.Tick();
        MzAirHazard.Tick();
    }

    // camera shake: offset the main camera for the render only
    private void PreCull(Camera c) {
        // Only the main camera is shaken, and only while a shake is active.
        if (shakeAmp <= 0f || c != Camera.main) return;
        float k = 1f - shakeT / shakeLen;
        // A random offset within a sphere, scaled by amplitude × k². A shake of 0.6 is at 0.15
        // halfway through.
        shakeOff = UnityEngine.Random.insideUnitSphere * shakeAmp * k * k;
        shaken = c;
        // The camera is moved just for this render. PostRender restores it before game logic sees
        // the position again.
        c.transform.position += shakeOff;
    }

    private void PostRender(Camera c) {
        // Undoes only the offset PreCull applied, and only on the camera it moved, then clears
        // both.
        if (c == shaken && shaken != null) {
            c.transform.position -= shakeOff;
            shaken = null;
            shakeOff = Vector3.zero;
        }
    }

    /// <summary>
    /// One expanding shock ring: the centre in local space, elapsed time, start and end radius,
    /// start width and its flash light.
    /// </summary>
    private class Ring {
        public LineRenderer lr;
        public Vector3 at;
        public float t;
        public float r0;
        public float r1;
        public float w;
        public Light flash;
    }

    /// <summary>
    /// One burning site: root holds every flame and smoke object, t is elapsed time and life the
    /// burn length. The lights and sound follow the TickFires envelope.
    /// </summary>
    private class Blaze {
        public GameObject root;
        public AudioSource snd;
        public float t;
        public float life;
        public float seed;
        public List<Light> lights = new List<Light>();
        public List<ParticleSystem> flames = new List<ParticleSystem>();
    }
}
}
