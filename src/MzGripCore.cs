/*
 * Fits a steering-wheel rim to mesh vertices, works out its outline and spokes, and then poses
 * both arms and hands on the rim every frame; a second mode rests the hands on the thighs instead.
 * Fit must succeed first, because it sets cL, nL, rc and tube and keeps the mesh. Init then finds
 * the arm bones, derives uL, builds the profile, spoke bins and free-rim arcs, and picks home
 * clocks. Each Step rebuilds the world rim frame, and then for each arm Plan scores grips, Solve
 * bends the arm and Wrap curls the fingers. SampleField optionally supplies the clearance grid
 * that Cost reads. The *Line methods format diagnostics and reset the worst-case trackers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
	// Shared wrap-grip logic: fits the steering-wheel rim from mesh data,
	// plans where each hand holds the rim, solves the two-bone arm and the
	// finger wrap, and offers a resting pose with the hands on the thighs.
	public class MzGripCore
	{
		/// <summary>
		/// Per-arm state: bones found by GetArm, bind-pose rotations from BindPose, the planned and
		/// smoothed grip, diagnostics and the finger-wrap cache.
		/// </summary>
		public class Arm
		{
			public Transform up, fo, ha, collar, armRoll;
			/// <summary>
			/// Starts empty so Solve's roll loop does nothing without roll bones; BindPose later
			/// keeps only the bones that have bind poses and fills qRollB in step, so the two
			/// arrays stay index-aligned.
			/// </summary>
			public Transform[] rolls = new Transform[0];
			public Transform idx1, pinky1;
			/// <summary>
			/// palm is a point in the hand's local space, PalmShare of the way from wrist to mean
			/// knuckle; hinge is the bind-pose elbow bend axis expressed relative to the upper
			/// arm's bind rotation.
			/// </summary>
			public Vector3 palm, hinge;
			/// <summary>
			/// l1 and l2 are the shoulder-to-elbow and elbow-to-wrist lengths measured once in
			/// GetArm, and len is their sum; hs is the hand's world x scale, which turns palm into
			/// world metres.
			/// </summary>
			public float side, l1, l2, len, hs = 1f;
			/// <summary>
			/// Parallel lists with one entry per finger that has all four joints: the joints, the
			/// bone its base direction is measured from, and the three rest local rotations that
			/// Wrap and RestArm restore before curling.
			/// </summary>
			public List<Transform[]> chains = new List<Transform[]>();
			public List<Transform> meta = new List<Transform>();
			public List<Quaternion[]> baseRot = new List<Quaternion[]>();
			public bool bind;
			/// <summary>
			/// The B fields are bind-pose world rotations; qUpRel, qFoRel and qRest0 turn a frame
			/// built from a bone direction and the hinge back into that bone's rotation; qHandRel
			/// turns a palm frame into the hand bone's rotation.
			/// </summary>
			public Quaternion qUpB, qArmRollB, qFoB, qHaB, qUpRel, qFoRel, qRest0, qHandRel;
			public Quaternion[] qRollB = new Quaternion[0];
			/// <summary>
			/// Index into chains of the thumb, or -1 when no complete thumb chain was found.
			/// </summary>
			public int thumb = -1;
			/// <summary>
			/// The c fields hold the raw plan (clock, roll, diagonal, elbow swing in degrees)
			/// chosen by Plan, and the g fields hold the eased values that drive the pose.
			/// </summary>
			public float cTh, cPhi, cPsi, cSw, gTh, gPhi, gPsi, gSw;
			public bool gInit;
			/// <summary>
			/// home is a car-frame clock in degrees; the others are values from Cost, Solve and
			/// Wrap that are kept for the log (twist, predicted twist, wrist angles, clearance in
			/// metres, fingertip gap, shortfall in metres).
			/// </summary>
			public float home, twist, twp, flex, fe, wdev, clear, gap, shortBy;
			/// <summary>
			/// Elbow travel and its second difference in mm per frame, smoothed by Track, with
			/// running maxima that the log methods reset after printing.
			/// </summary>
			public float jit, jitMax, shake, shakeMax;
			public float spoke;
			/// <summary>
			/// Free-rim arc the hand locked onto at its first plan; while spokes exist, Cost
			/// rejects every candidate on another arc.
			/// </summary>
			public int arcId;
			public string style = "";
			public bool jInit;
			public Vector3 prevE, prevE2, o, fdir, axis, edir;
			/// <summary>
			/// Wrap cache: solved local finger rotations per chain, plus the wheel-local hand
			/// position and rotation they belong to and the gap they gave.
			/// </summary>
			public Quaternion[][] wrapQ;
			public Vector3 wrapP;
			public Quaternion wrapR;
			public float wrapGap;
			/// <summary>
			/// wheelRot and the shoulder position in M's local space at the last full plan, which
			/// Plan compares against to detect a dwell.
			/// </summary>
			public float pWheel;
			public Vector3 pShoulder;
			public bool pSet;
		}

		/// <summary>
		/// Bones are found by name under root; cL, nL and uL are expressed in wheel's local space;
		/// M's axes serve as the up, right and forward reference everywhere.
		/// </summary>
		public Transform root, M, wheel;
		/// <summary>
		/// Rim centre, column axis pointing toward the head, and in-plane up direction, all
		/// wheel-local; uL is only set by Init.
		/// </summary>
		public Vector3 cL, nL, uL;
		/// <summary>
		/// rc is the median rim radius and tube the median tube radius, both in metres; Fit clamps
		/// tube to 8–40 mm.
		/// </summary>
		public float rc, tube;
		public Arm L, R;
		/// <summary>
		/// spokes counts spoke segments; the other counters compare wrap cache hits with full
		/// solves and dwell-skipped plans with full plans.
		/// </summary>
		public int spokes, wrapHits, wrapSolves, planSkips, planRuns;

		public string cls = "";
		/// <summary>
		/// An empty delegate by default, so it can always be invoked without a null check.
		/// </summary>
		public Action<string> log = delegate { };
		public float thighL = 0.12f, thighR = 0.12f;
		public bool round = true;
		public string shape = "round", axisSrc = "mesh";
		public float axisDiff = -1f;
		/// <summary>
		/// prof holds 72 five-degree bins of rim centre-line radius, with -1 where no rim exists;
		/// spk holds 120 three-degree spoke flags.
		/// </summary>
		float[] prof;
		bool[] spk;
		/// <summary>
		/// Home clocks on the wheel's own frame, which Cost, Closer and InWindow use in place of
		/// the car-frame homes when the wheel is shaped.
		/// </summary>
		float homeWL, homeWR;
		bool homeSet;
		/// <summary>
		/// Counts Step and StepRest calls; Plan uses it to stagger full scans between the two arms.
		/// </summary>
		int frame;

		/// <summary>
		/// Deadband serves as a fit margin in Fit, as a move penalty in Plan, and as a weight in
		/// Cost and GripNear, so changing it shifts all of them.
		/// </summary>
		const float PalmShare = 0.92f;
		const float PalmThick = 0.012f;
		const float FingerHalf = 0.0095f;
		const float Deadband = 0.05f;
		/// <summary>
		/// Roll limits for the hand about the rim tangent, in degrees; PhiNat also serves as the
		/// scan step in Plan and as the wrist-deviation threshold in Cost.
		/// </summary>
		const float PhiMin = -45f;
		const float PhiMax = 75f;
		const float PhiNat = 15f;
		const float PsiMax = 25f;
		const float ThWin = 75f;
		const float LowDeg = 22f;
		/// <summary>
		/// Flexion limits in degrees as pairs per joint [min0, max0, min1, max1, min2, max2], read
		/// by Wrap as lim[2*i] and lim[2*i+1].
		/// </summary>
		static readonly float[] LimF = { -5f, 90f, 0f, 105f, 0f, 80f };
		static readonly float[] LimT = { -20f, 60f, 0f, 70f, 0f, 80f };
		/// <summary>
		/// Share of the forearm twist given to each roll bone in order; any bone past the fourth
		/// reuses the last share.
		/// </summary>
		static readonly float[] RollShare = { 0.2f, 0.45f, 0.7f, 0.9f };
		/// <summary>
		/// Classes excluded from the low-grip home even when their name prefix matches.
		/// </summary>
		static readonly HashSet<string> LowSkip = new HashSet<string> { "mzPorscheMissionR" };

		/// <summary>
		/// World rim frame rebuilt by RimFrame each Step: C is the centre, N the column axis, WU
		/// and WR turn with the wheel, and CU and CR stay fixed to M within the rim plane.
		/// </summary>
		Vector3 C, N, WU, WR, CU, CR;
		float wheelRot;

		public Transform upLegL, legL, upLegR, legR;
		public bool restReady;
		Vector3 restW, restWR;
		Quaternion restQ, restQR;
		bool restInit;

		/// <summary>
		/// A class found here skips both the low-home search and the shaped-wheel home search in
		/// Init; the table is static, so entries are shared by every instance.
		/// </summary>
		static readonly Dictionary<string, float[]> HomeFor = new Dictionary<string, float[]>
		{
			// Per-class clock home for the hands: [left, right].
			{ "mzHellcat", new float[] { 225f, -42f } },
		};
		/// <summary>
		/// Adds or replaces a class's homes; only an Init that runs afterwards picks them up.
		/// </summary>
		public static void SetHome(string cls, float l, float r) { HomeFor[cls] = new[] { l, r }; }
		/// <summary>
		/// Depth-first search by exact name that checks t itself first and returns the first match
		/// in child order, or null.
		/// </summary>
		static Transform Find(Transform t, string n)
		{
			if (t.name == n) return t;
			for (int i = 0; i < t.childCount; i++) { Transform r = Find(t.GetChild(i), n); if (r != null) return r; }
			return null;
		}
		/// <summary>
		/// Fits the rim in wheel-local space from vs, headL and an optional axis. It fails on fewer
		/// than 30 vertices, fewer than 8 outer points, a singular solve, or a radius outside
		/// 0.06–0.40 m. It stores vs and tris for BuildShape, which Init calls later.
		/// </summary>
		public bool Fit(Vector3[] vs, Vector3 headL, Vector3 axisL = default(Vector3), int[] tris = null)
		{
			if (vs.Length < 30) return false;
			fitV = vs; fitT = tris;
			Vector3 c = Vector3.zero;
			foreach (Vector3 v in vs) c += v; c /= vs.Length;
			// The first axis guess is the direction of least spread about the mean, which for a
			// flat ring is its normal.
			Vector3 n = Smallest(vs, null, c);
			bool have = false;
			Vector3 toward = (headL - c).normalized;
			// If that guess is far from the head direction (|cos| below 0.75, about 41 degrees),
			// toward is projected onto the plane of the guess and the direction perpendicular to
			// the widest spread; the result is then held fixed.
			if (Mathf.Abs(Vector3.Dot(n, toward)) < 0.75f)
			{
				Vector3 axis = n, other = Vector3.Cross(Largest(vs, c), axis);
				Vector3 sideways = other.normalized;
				Vector3 fix = axis * Vector3.Dot(axis, toward) + sideways * Vector3.Dot(sideways, toward);
				if (fix.sqrMagnitude > 1e-6f) { n = fix.normalized; have = true; axisSrc = "mesh, toward the driver"; }
			}
			// A supplied axis overrides the mesh axis; it is flipped toward the head, and axisDiff
			// keeps its angle to the mesh axis for ShapeLine.
			if (axisL.sqrMagnitude > 1e-6f)
			{
				Vector3 want = axisL.normalized;
				if (Vector3.Dot(want, toward) < 0) want = -want;
				Vector3 had = Vector3.Dot(n, toward) < 0 ? -n : n;
				axisDiff = Vector3.Angle(want, had);
				n = want; have = true; axisSrc = "steering joint";
			}
			float[] dist = new float[vs.Length];
			List<int> inner = new List<int>();
			// Six rounds: measure each vertex's distance from the axis, keep those beyond the 97th
			// percentile minus Deadband (the outer rim), and refit the centre; with 1000 vertices
			// the threshold is sorted[969] - 0.05.
			for (int it = 0; it < 6; it++)
			{
				// Keeps n pointing toward the head so that the final sign, and the flips in later
				// methods, stay consistent.
				if (Vector3.Dot(headL - c, n) < 0) n = -n;
				for (int i = 0; i < vs.Length; i++) { Vector3 q2 = vs[i] - c; dist[i] = (q2 - n * Vector3.Dot(q2, n)).magnitude; }
				float[] sorted = (float[])dist.Clone(); Array.Sort(sorted);
				float thresh = sorted[(int)(0.97f * (sorted.Length - 1))] - Deadband;
				inner.Clear();
				for (int i = 0; i < vs.Length; i++) if (dist[i] > thresh) inner.Add(i);
				if (inner.Count < 8) return false;
				Vector3 mean = Vector3.zero;
				foreach (int i in inner) mean += vs[i];
				mean /= inner.Count;
				// With no fixed axis, the axis is re-estimated from the outer points alone,
				// keeping the sign of the previous one.
				if (!have) { Vector3 sn = Smallest(vs, inner, mean); n = Vector3.Dot(sn, n) >= 0 ? sn : -sn; }
				// u and v span the rim plane; the helper switches to right when n is nearly
				// vertical, so the cross product never vanishes.
				Vector3 a = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right); Vector3 u = a.normalized;
				Vector3 v = Vector3.Cross(n, u);
				// Least-squares circle fit in the plane: minimising the sum of (2ua + 2vb + k -
				// r²)² gives these normal equations, and x[0] and x[1] are the centre offsets
				// along u and v.
				double d00 = 0, d01 = 0, d02 = 0, d11 = 0, d12 = 0, d22 = 0, g0 = 0, g1 = 0, g2 = 0, hs = 0;
				foreach (int i in inner)
				{
					Vector3 dd = vs[i] - mean;
					double uu = Vector3.Dot(dd, u), vv = Vector3.Dot(dd, v);
					double r2 = uu * uu + vv * vv;
					hs += Vector3.Dot(dd, n);
					d00 += 4 * uu * uu; d01 += 4 * uu * vv; d02 += 2 * uu;
					d11 += 4 * vv * vv; d12 += 2 * vv; d22 += 1;
					g0 += 2 * uu * r2; g1 += 2 * vv * r2; g2 += r2;
				}
				double[,] A = { { d00, d01, d02 }, { d01, d11, d12 }, { d02, d12, d22 } };
				double[] b = { g0, g1, g2 };
				double[] x;
				if (!Solve3(A, b, out x)) return false;
				// The new centre is the mean shifted by the fitted in-plane offset and by the
				// outer points' mean offset along n.
				c = mean + u * (float)x[0] + v * (float)x[1] + n * (float)(hs / inner.Count);
			}
			if (Vector3.Dot(headL - c, n) < 0) n = -n;
			// Final radius and axial height of each outer point about the fitted centre.
			List<float> radial = new List<float>(), along = new List<float>();
			foreach (int i in inner)
			{
				Vector3 dd = vs[i] - c;
				float al = Vector3.Dot(dd, n);
				Vector3 rr = dd - n * al;
				radial.Add(rr.magnitude); along.Add(al);
			}
			// Medians keep stray inner points or spoke roots from pulling the radius.
			rc = Median(new List<float>(radial));
			float mid = Median(new List<float>(along));
			List<float> tub = new List<float>();
			// Each point's distance from the tube's centre circle (radius rc, height mid); for
			// example, 15 mm out and 20 mm along gives 25 mm, and the median becomes the tube
			// radius.
			for (int i = 0; i < radial.Count; i++)
				tub.Add(Mathf.Sqrt((radial[i] - rc) * (radial[i] - rc) + (along[i] - mid) * (along[i] - mid)));
			tube = Mathf.Clamp(Median(tub), 8f / 1000f, 40f / 1000f);
			// cL moves along the axis to the tube's median height, so it marks the centre of the
			// tube's circle.
			cL = c + n * mid; nL = n;
			return rc > 0.06f && rc < 0.40f;
		}
		/// <summary>
		/// Sorts the caller's list in place and returns the upper median, or 0 for an empty list.
		/// </summary>
		static float Median(List<float> l) { l.Sort(); return l.Count > 0 ? l[l.Count / 2] : 0f; }
		/// <summary>
		/// Inverse power iteration on the covariance matrix converges to the direction of least
		/// spread; the tiny diagonal term avoids exact singularity, sel limits the points, and a
		/// failed solve returns the last estimate.
		/// </summary>
		static Vector3 Smallest(Vector3[] vs, List<int> sel, Vector3 c)
		{
			float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0; int n = sel != null ? sel.Count : vs.Length;
			for (int i = 0; i < n; i++)
			{
				Vector3 q = vs[sel != null ? sel[i] : i] - c;
				xx += q.x * q.x; xy += q.x * q.y; xz += q.x * q.z; yy += q.y * q.y; yz += q.y * q.z; zz += q.z * q.z;
			}
			double[,] A = { { xx + 1e-9, xy, xz }, { xy, yy + 1e-9, yz }, { xz, yz, zz + 1e-9 } };
			Vector3 v = new Vector3(0.3f, 0.5f, 0.8f).normalized;
			for (int it = 0; it < 30; it++)
			{
				double[] b = { v.x, v.y, v.z }, x;
				if (!Solve3(A, b, out x)) break;
				v = new Vector3((float)x[0], (float)x[1], (float)x[2]).normalized;
			}
			return v;
		}
		/// <summary>
		/// Plain power iteration on the covariance matrix converges to the direction of greatest
		/// spread, stopping early if the product vanishes.
		/// </summary>
		static Vector3 Largest(Vector3[] vs, Vector3 c)
		{
			float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
			foreach (Vector3 v0 in vs) { Vector3 q = v0 - c; xx += q.x * q.x; xy += q.x * q.y; xz += q.x * q.z; yy += q.y * q.y; yz += q.y * q.z; zz += q.z * q.z; }
			Vector3 v = new Vector3(0.8f, 0.3f, 0.5f).normalized;
			for (int it = 0; it < 60; it++)
			{
				Vector3 nx = new Vector3(xx * v.x + xy * v.y + xz * v.z, xy * v.x + yy * v.y + yz * v.z, xz * v.x + yz * v.y + zz * v.z);
				if (nx.sqrMagnitude < 1e-20f) break;
				v = nx.normalized;
			}
			return v;
		}
		/// <summary>
		/// Gauss-Jordan elimination with partial pivoting on a 3x4 augmented matrix; it returns
		/// false when a pivot falls below 1e-15.
		/// </summary>
		static bool Solve3(double[,] A, double[] b, out double[] x)
		{
			x = new double[3];
			double[,] m = new double[3, 4];
			for (int r = 0; r < 3; r++) { for (int c = 0; c < 3; c++) m[r, c] = A[r, c]; m[r, 3] = b[r]; }
			for (int col = 0; col < 3; col++)
			{
				int piv = col;
				for (int r = col + 1; r < 3; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
				if (Math.Abs(m[piv, col]) < 1e-15) return false;
				for (int c = 0; c < 4; c++) { double t = m[col, c]; m[col, c] = m[piv, c]; m[piv, c] = t; }
				for (int r = 0; r < 3; r++)
				{
					if (r == col) continue;
					double k = m[r, col] / m[col, col];
					for (int c = col; c < 4; c++) m[r, c] -= k * m[col, c];
				}
			}
			// After full elimination the matrix is diagonal, so each unknown is its right-hand
			// side divided by its pivot.
			for (int r = 0; r < 3; r++) x[r] = m[r, 3] / m[r, r];
			return true;
		}

		/// <summary>
		/// Mesh stored by Fit for BuildShape.
		/// </summary>
		Vector3[] fitV; int[] fitT;
		/// <summary>
		/// Resets to a round wheel with no spokes, then measures the outline and spokes from the
		/// stored mesh; with no mesh it stays round. It needs uL, which Init sets.
		/// </summary>
		void BuildShape()
		{
			prof = new float[72]; spk = new bool[120]; spokes = 0; round = true; shape = "round";
			if (fitV == null) return;
			// vu is the in-plane right direction, turned to agree with M.right, so clock 0 points
			// right and 90 points up along uL.
			Vector3 vu = Vector3.Cross(uL, nL).normalized;
			Vector3 lhs = wheel.InverseTransformDirection(M.right);
			if (Vector3.Dot(vu, lhs) < 0) vu = -vu;
			List<Vector3> pool = new List<Vector3>(fitV);   // face interiors are sampled too, every 10 mm
			// Triangle interiors are sampled on a barycentric grid of at most 30 divisions,
			// stopping once the pool reaches 200000 points; triangles with out-of-range indices
			// are skipped.
			if (fitT != null)
				for (int ti = 0; ti + 2 < fitT.Length && pool.Count < 200000; ti += 3)
				{
					int ia = fitT[ti], ib = fitT[ti + 1], ic = fitT[ti + 2];
					if (ia >= fitV.Length || ib >= fitV.Length || ic >= fitV.Length) continue;
					Vector3 p0 = fitV[ia], p1 = fitV[ib], p2 = fitV[ic];
					int m2 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max((p1 - p0).magnitude, Mathf.Max((p2 - p0).magnitude, (p2 - p1).magnitude)) / (10f / 1000f)), 1, 30);
					// A triangle whose longest edge is under 10 mm gives m2 = 1 and adds nothing
					// beyond its vertices, which are already in the pool.
					if (m2 >= 2) for (int a1 = 0; a1 <= m2; a1++) for (int b1 = 0; a1 + b1 <= m2; b1++)
								pool.Add(p0 + (p1 - p0) * (a1 / (float)m2) + (p2 - p0) * (b1 / (float)m2));
				}
			// dpb is the largest radius in each 5-degree sector among points within tube + 30 mm
			// of the rim plane.
			float[] dpb = new float[72];
			for (int i = 0; i < 72; i++) dpb[i] = 0;
			float[] r = new float[pool.Count], th = new float[pool.Count], h = new float[pool.Count];
			for (int i = 0; i < pool.Count; i++)
			{
				Vector3 d = pool[i] - cL;
				float al = Vector3.Dot(d, nL);
				Vector3 rr = d - nL * al;
				float a = Vector3.Dot(rr, vu), b = Vector3.Dot(rr, uL);
				r[i] = Mathf.Sqrt(a * a + b * b); h[i] = al;
				float t = Mathf.Atan2(b, a) * Mathf.Rad2Deg; if (t < 0) t += 360;
				th[i] = t;
				if (Mathf.Abs(al) < tube + 30f / 1000f)
				{
					int s = Mathf.Clamp((int)(t / 5f), 0, 71);
					dpb[s] = Mathf.Max(dpb[s], r[i]);
				}
			}
			List<float> srt = new List<float>(dpb); srt.Sort();
			// global is the 55th of 72 sorted sector maxima, roughly the 75th percentile, which
			// serves as the reference outer radius.
			float global = srt[54]; int bumps = 0;
			for (int i = 0; i < 72; i++)
			{
				// A sector takes the smaller of its two neighbours when that is larger, which
				// fills single-sector dips; below 60% of the reference it becomes -1, and
				// otherwise it stores the tube centre-line radius.
				float v = Mathf.Max(dpb[i], Mathf.Min(dpb[(i + 71) % 72], dpb[(i + 1) % 72]));
				prof[i] = v < 0.6f * global ? -1 : v - tube;
				// Sectors within 12% of rc count as round; 65 or more of 72 mark the wheel round.
				if (prof[i] > 0 && Mathf.Abs(prof[i] - rc) < 0.12f * rc) bumps++;
			}
			round = bumps >= 65;
			if (!round) shape = "shaped (side grips)";
			// Spoke evidence is counted per 3-degree bin from points 14–40 mm inside the rim's
			// inner surface, between tube + 20 mm behind and 0.3 tube in front of the rim plane.
			int[] cnt = new int[120];
			for (int i = 0; i < pool.Count; i++)
			{
				float pr = ProfAt(th[i]);
				if (pr <= 0) continue;
				float surf = pr - tube;
				// Only points a hand could be on count as spoke evidence.
				if (r[i] < surf - 40f / 1000f || r[i] > surf - 14f / 1000f) continue;
				if (h[i] < -(tube + 20f / 1000f) || h[i] > 0.3f * tube) continue;
				cnt[Mathf.Clamp((int)(th[i] / 3f), 0, 119)]++;
			}
			// A bin with at least 4 points is a spoke candidate.
			for (int s = 0; s < 120; s++) spk[s] = cnt[s] >= 4;
			for (int s = 0; s < 120; s++)   // single-bin risers are dropped
				if (spk[s] && !spk[(s + 119) % 120] && !spk[(s + 1) % 120]) spk[s] = false;
			if (!round) for (int s = 0; s < 120; s++) spk[s] = false;   // shaped wheel: grip from the profile, not phantom spokes
			// A segment is counted at its first bin, so one that crosses bin 0 counts once.
			for (int s = 0; s < 120; s++) if (spk[s] && !spk[(s + 119) % 120]) spokes++;
			int over = 0;
			for (int i = 0; i < 120; i++) if (spk[i]) over++;
			// More than 12 segments, or more than half the ring flagged, is read as a solid
			// centre, and all spoke flags are cleared.
			if (spokes > 12 || over > 60)
			{
				spokes = 0; for (int i = 0; i < 120; i++) spk[i] = false;
				shape += ", solid centre";
			}
		}
		/// <summary>
		/// Radius at clock th in degrees, interpolated between 5-degree bin centres; next to a -1
		/// bin it returns the nearer bin, so gaps stay negative. Before BuildShape it returns rc.
		/// For example, th = 12.5 gives f = 2 and returns prof[2], and th = 2 blends bins 71 and 0.
		/// </summary>
		float ProfAt(float th)
		{
			if (prof == null) return rc;
			float v = th % 360; if (v < 0) v += 360;
			float f = v / 5f - 0.5f; int i = Mathf.FloorToInt(f);
			float fr = f - i;
			float a = prof[(i + 72) % 72], b = prof[(i + 73) % 72];
			if (a <= 0 || b <= 0) return fr < 0.5f ? a : b;
			return a + (b - a) * fr;
		}

		// ---- grip arcs ----------------------------------------------------
		// The spoke bins partition the ring into arcs of free rim, including
		// across the 0/360 seam.  Arc ids (-1 = spoke) let the planner forbid
		// candidate paths that would sweep a hand through a spoke.
		int[] arc;
		/// <summary>
		/// Numbers free-rim runs from 1 in scan order, one value per integer degree; a degree with
		/// more than 0.01 degree of spoke under the hand gets -1.
		/// </summary>
		void BuildArcs()
		{
			arc = new int[360];
			int n = 0; bool prev = false; int first = -1;
			for (int i = 0; i < 360; i++)
			{
				bool grip = SpokeOver(i) <= 0.01f;
				if (grip && !prev) n++;
				arc[i] = grip ? n : -1;
				prev = grip;
				if (grip && first < 0) first = i;
			}
			// When the run at 359 continues at 0, it takes arc 0's id, so the seam does not split
			// one arc in two.
			if (arc[0] > 0 && arc[359] > 0)   // one arc crossing the seam
			{
				int a = arc[359];
				for (int i = 0; i < 360; i++) if (arc[i] == a) arc[i] = arc[0];
			}
		}
		/// <summary>
		/// Rounds th to the nearest degree and wraps it into 0–359; returns 0 before BuildArcs.
		/// </summary>
		int ArcOf(float th)
		{
			if (arc == null) return 0;
			int i = Mathf.RoundToInt(th) % 360; if (i < 0) i += 360;
			return arc[i];
		}

		// ---- span field: rim surface of revolution -------------------------
		float RcAt(float th) { if (round || prof == null) return rc; float rr = ProfAt(th); return rr > 0 ? rr : rc; }
		float SpokeOver(float th)   // degrees of spoke under a hand's width
		{
			if (spk == null || spokes == 0) return 0;
			// Half of a 42 mm hand width as an angle at this radius, with the radius floored at
			// 0.08 m; at rc = 0.18 it is about 13.4 degrees, sampled every 1.5 degrees.
			float span = Mathf.Rad2Deg * (42f / 1000f) / Mathf.Max(0.08f, RcAt(th));
			float deg = 0;
			for (float dT = -span; dT <= span + 0.01f; dT += 1.5f)
			{
				float tt = (th + dT) % 360; if (tt < 0) tt += 360;
				if (spk[Mathf.Clamp((int)(tt / 3f), 0, 119)]) deg += 1.5f;
			}
			return deg;
		}
		/// <summary>
		/// Distance grid with dnx by dny by dnz samples, flattened with z fastest, and dfMin as its
		/// corner; Dist reads it in M's local space.
		/// </summary>
		int dnx, dny, dnz; float[] df; Vector3 dfMin;
		/// <summary>
		/// DC is the 25 mm sample spacing and DMax the cap; samples farther than DMax from every
		/// point keep DMax.
		/// </summary>
		const float DC = 25f / 1000f; const float DMax = 0.12f;

		// Nearest-point distance from a dense point pool, so Dist() is
		// accurate between vertices rather than aliasing on the mesh.
		public void BuildField(List<Vector3> pts, Vector3 bmin, Vector3 bmax)
		{
			dfMin = bmin;
			// At least two samples per axis, so Dist always has a cell to interpolate.
			dnx = Mathf.Max(2, (int)((bmax.x - bmin.x) / DC) + 1);
			dny = Mathf.Max(2, (int)((bmax.y - bmin.y) / DC) + 1);
			dnz = Mathf.Max(2, (int)((bmax.z - bmin.z) / DC) + 1);
			float[] g = new float[dnx * dny * dnz];
			for (int i = 0; i < g.Length; i++) g[i] = DMax;
			// Each point updates only samples within reach, 5 cells at these values, since samples
			// any farther would keep the cap anyway.
			int reach = Mathf.CeilToInt(DMax / DC);
			foreach (Vector3 p in pts)
			{
				int ix = Mathf.FloorToInt((p.x - bmin.x) / DC), iy = Mathf.FloorToInt((p.y - bmin.y) / DC), iz = Mathf.FloorToInt((p.z - bmin.z) / DC);
				for (int x = Mathf.Max(0, ix - reach); x <= Mathf.Min(dnx - 1, ix + reach); x++)
					for (int y = Mathf.Max(0, iy - reach); y <= Mathf.Min(dny - 1, iy + reach); y++)
						for (int z = Mathf.Max(0, iz - reach); z <= Mathf.Min(dnz - 1, iz + reach); z++)
						{
							float dx = bmin.x + x * DC - p.x, dy = bmin.y + y * DC - p.y, dz = bmin.z + z * DC - p.z;
							float dd = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
							// Same flattening as in Dist: x slowest, z fastest.
							int k = (x * dny + y) * dnz + z;
							if (dd < g[k]) g[k] = dd;
						}
			}
			// Only this line sets fieldReady; until it does, Dist returns DMax and Cost skips
			// clearance.
			df = g; fieldReady = true;
		}
		public bool fieldReady;
		public int fieldTris;
		// Bounded by a box so the pool is the interior's own triangles near
		// the wheel and nothing else.
		public void SampleField(List<KeyValuePair<Vector3[], int[]>> jobs, Vector3 mn, Vector3 mx)
		{
			// mn and mx bound the sampling and the grid; triangles whose box misses them are
			// skipped, and the rest are sampled every 15 mm or finer with at most 40 divisions,
			// vertices included.
			List<Vector3> pts = new List<Vector3>(); int bounded = 0;
			foreach (KeyValuePair<Vector3[], int[]> kv in jobs)
			{
				Vector3[] vs = kv.Key;
				int[] tris = kv.Value;
				Vector3 mnL = mn, mxL = mx;
				for (int t = 0; t + 2 < tris.Length; t += 3)
				{
					Vector3 a = vs[tris[t]], b = vs[tris[t + 1]], c = vs[tris[t + 2]];
					Vector3 lo = Vector3.Min(Vector3.Min(a, b), c), hi = Vector3.Max(Vector3.Max(a, b), c);
					if (hi.x < mnL.x || hi.y < mnL.y || hi.z < mnL.z || lo.x > mxL.x || lo.y > mxL.y || lo.z > mxL.z) continue;
					bounded++;
					int m = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max((b - a).magnitude, Mathf.Max((c - a).magnitude, (c - b).magnitude)) / (15f / 1000f)), 1, 40);
					for (int i = 0; i <= m; i++)
						for (int j = 0; j <= m - i; j++)
							pts.Add(a + (b - a) * (i / (float)m) + (c - a) * (j / (float)m));
				}
			}
			// Count of triangles that touched the box, shown by LogLine.
			fieldTris = bounded;
			BuildField(pts, mn, mx);
		}
		public float Dist(Vector3 w)   // world point -> interior-mesh metres, trilinear (25 mm grid)
		{
			// Returns DMax, which reads as free space, before a field exists and for points
			// outside the grid's inner cells.
			if (!fieldReady) return DMax;
			Vector3 q = M.InverseTransformPoint(w);
			float fx = (q.x - dfMin.x) / DC, fy = (q.y - dfMin.y) / DC, fz = (q.z - dfMin.z) / DC;
			int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy), iz = Mathf.FloorToInt(fz);
			if (ix < 0 || iy < 0 || iz < 0 || ix + 1 >= dnx || iy + 1 >= dny || iz + 1 >= dnz) return DMax;
			float tx = fx - ix, ty = fy - iy, tz = fz - iz;
			System.Func<int, int, int, float> q2 = (x, y, z) => df[(x * dny + y) * dnz + z];
			// Trilinear interpolation: along x on four edges, then along y, then along z.
			float c00 = q2(ix, iy, iz) * (1 - tx) + q2(ix + 1, iy, iz) * tx, c01 = q2(ix, iy, iz + 1) * (1 - tx) + q2(ix + 1, iy, iz + 1) * tx;
			float c10 = q2(ix, iy + 1, iz) * (1 - tx) + q2(ix + 1, iy + 1, iz) * tx, c11 = q2(ix, iy + 1, iz + 1) * (1 - tx) + q2(ix + 1, iy + 1, iz + 1) * tx;
			return (c00 * (1 - ty) + c10 * ty) * (1 - tz) + (c01 * (1 - ty) + c11 * ty) * tz;
		}
		/// <summary>
		/// Samples n points between fractions t0 and t1 of p0 to p1 and sums how far each lies
		/// closer than r to the interior; the result is 0 when all points keep at least r away.
		/// </summary>
		float Tube(Vector3 p0, Vector3 p1, float r, int n, float t0, float t1)
		{
			float cost = 0;
			for (int i = 0; i < n; i++)
			{
				Vector3 p = Vector3.Lerp(p0, p1, Mathf.Lerp(t0, t1, n > 1 ? i / (float)(n - 1) : 0));
				cost += Mathf.Max(0, r - Dist(p));
			}
			return cost;
		}

		/// <summary>
		/// Prepares steering mode after a successful Fit, since it reads nL and the stored mesh;
		/// returns false if either arm lacks required bones.
		/// </summary>
		public bool Init()
		{
			L = GetArm("Left", -1); R = GetArm("Right", 1);
			if (L == null || R == null) return false;
			Vector3 lhs = wheel.InverseTransformDirection(M.up);
			// uL is M.up seen from the wheel and flattened onto the rim plane.
			uL = (lhs - nL * Vector3.Dot(lhs, nL)).normalized;
			// Default homes are nearly level: left at 172 and right at 8 on the car clock, where 0
			// is right and 90 is up.
			L.home = 172f; R.home = 8f;
			float[] fixedHome;
			if (HomeFor.TryGetValue(cls, out fixedHome)) { L.home = fixedHome[0]; R.home = fixedHome[1]; homeSet = true; }
			// Low-grip home for these class families unless excluded.
			bool low = !homeSet && cls != null && (cls.StartsWith("mzPorsche") || cls.StartsWith("mzFerrari") || cls.StartsWith("mzJDM") || cls.StartsWith("mzHyper") || cls.StartsWith("mzTruck")) && !LowSkip.Contains(cls);
			// BuildShape must come before LowHomes and BuildArcs, because both read the spoke
			// bins.
			BuildShape();
			// low stays true only if a spoke-free low grip exists on both sides.
			if (low) low = LowHomes();
			BuildArcs();
			// Wheel-frame homes start as the car homes, and are replaced below for shaped wheels.
			homeWL = L.home; homeWR = R.home;
			if (!round && (low || !homeSet))
			{
				// Shaped wheel: the nearest usable grip to the low or the level home.
				if (low) { homeWL = GripNear(200f, 215f); homeWR = GripNear(-20f, -35f); }
				else { homeWL = GripNear(180f, 180f); homeWR = GripNear(0f, 0f); }
			}
			return true;
		}
		/// <summary>
		/// Searches outward from LowDeg in 1-degree steps, trying above and then below, within
		/// 12–35 degrees, for the first spoke-free clock on each side; the first tries are 202 for
		/// the left and -22 for the right. Homes change only if both sides succeed.
		/// </summary>
		bool LowHomes()
		{
			float l = 0, rr = 0;
			bool gl = false, gr = false;
			for (float d = 0; d <= 23f + 0.01f && !(gl && gr); d += 1)   // nearest spoke-free point around LowDeg below level
				foreach (float s in new[] { 1f, -1f })
				{
					float th = LowDeg + s * d;
					if (th < 12 || th > 35) continue;
					if (!gl && SpokeOver(180 + th) <= 0.01f) { l = 180 + th; gl = true; }
					if (!gr && SpokeOver(-th) <= 0.01f) { rr = -th; gr = true; }
				}
			if (!gl || !gr) return false;
			L.home = l; R.home = rr; homeSet = true;
			return true;
		}
		/// <summary>
		/// Scans 40 degrees either side of centre in 2-degree steps, skipping clocks with no rim.
		/// Spoke coverage raises the score and a larger profile radius lowers it. If nothing
		/// qualifies, it returns pref.
		/// </summary>
		float GripNear(float centre, float pref)
		{
			float best = pref, cost = float.MaxValue;
			for (float d = -40; d <= 40.01f; d += 2)
			{
				float th = centre + d;
				float rp = ProfAt(th);
				if (rp <= 0) continue;
				float c = Mathf.Abs(th - pref) * 0.01f + SpokeOver(th) * Deadband - rp;
				if (c < cost) { cost = c; best = th; }
			}
			return best;
		}
		/// <summary>
		/// Collects one side's bones by prefix and measures the arm; returns null if the hand,
		/// forearm, upper arm, index1 or pinky1 is missing, or if the forearm is not under the
		/// upper arm.
		/// </summary>
		Arm GetArm(string s, float side)
		{
			Arm a = new Arm
			{
				side = side, ha = Find(root, s + "Hand"), fo = Find(root, s + "ForeArm"),
				up = Find(root, s + "Arm"), collar = Find(root, s + "Shoulder")
			};
			if (!a.ha || !a.fo || !a.up || !a.fo.IsChildOf(a.up)) return null;
			Vector3 ck = Vector3.zero; int q = 0;
			foreach (string pen in new[] { "Index1", "Middle1", "Ring1", "Pinky1" })
			{
				Transform t = Find(a.ha, s + "Hand" + pen);
				if (t != null) { ck += t.position; q++; }
			}
			// Knuckle point: the mean of the first finger joints that were found, or else a point
			// 90 mm past the wrist along the forearm.
			Vector3 knuckles = q > 0 ? ck / q : a.ha.position + (a.ha.position - a.fo.position).normalized * 90f / 1000f;
			a.palm = a.ha.InverseTransformPoint(Vector3.Lerp(a.ha.position, knuckles, PalmShare));
			a.idx1 = Find(a.ha, s + "HandIndex1"); a.pinky1 = Find(a.ha, s + "HandPinky1");
			if (!a.idx1 || !a.pinky1) return null;
			// Only fingers with all four joints are used, so chains can hold fewer than five
			// entries.
			foreach (string f in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" })
			{
				Transform[] b = new Transform[4];
				bool ok = true;
				for (int i = 0; i < 4; i++) { b[i] = Find(a.ha, s + "Hand" + f + (i + 1)); if (b[i] == null) ok = false; }
				if (!ok) continue;
				if (f == "Thumb") a.thumb = a.chains.Count;
				// The thumb's base direction is measured from the hand; other fingers use their 0
				// bone when it exists.
				a.chains.Add(b); a.meta.Add(f == "Thumb" ? a.ha : (Find(a.ha, s + "Hand" + f + "0") ?? a.ha));
				a.baseRot.Add(new[] { b[0].localRotation, b[1].localRotation, b[2].localRotation });
			}
			// Palm frame: forward along the palm offset and up along palm × (index − pinky),
			// mirrored on the left. qHandRel turns it into the bone rotation that HandFor and
			// RestArm need.
			Vector3 hp = a.palm, across = a.ha.InverseTransformDirection(a.idx1.position - a.pinky1.position);
			Vector3 out_ = Vector3.Cross(hp, across) * (side > 0 ? 1 : -1);
			a.qHandRel = Quaternion.Inverse(Quaternion.LookRotation(hp, out_));
			// Lengths come from the pose at setup and stay fixed afterwards.
			a.hs = a.ha.lossyScale.x; a.l1 = (a.fo.position - a.up.position).magnitude;
			a.l2 = (a.ha.position - a.fo.position).magnitude; a.len = a.l1 + a.l2;
			// Optional upper-arm and forearm roll bones.
			a.armRoll = Find(a.up, s + "ArmRoll");
			// The arm roll bone is kept only if the forearm hangs under it; forearm rolls 1–4 are
			// kept only as direct children of the forearm.
			if (a.armRoll != null && !a.fo.IsChildOf(a.armRoll)) a.armRoll = null;
			List<Transform> rollList = new List<Transform>();
			for (int i = 1; i <= 4; i++) { Transform t = Find(a.fo, s + "ForeArmRoll" + i); if (t != null && t.parent == a.fo) rollList.Add(t); }
			a.rolls = rollList.ToArray();
			a.bind = BindPose(a);
			return a;
		}
		/// <summary>
		/// Takes each arm bone's bind-time world matrix, the inverse bindpose, from the first
		/// skinned mesh under root that lists it. It returns false unless the upper arm, forearm
		/// and hand all have one and the bind arm is bent.
		/// </summary>
		bool BindPose(Arm a)
		{
			List<Transform> set = new List<Transform> { a.up, a.fo, a.ha }; if (a.armRoll != null) set.Add(a.armRoll); set.AddRange(a.rolls);
			Dictionary<Transform, Matrix4x4> dictionary = new Dictionary<Transform, Matrix4x4>();
			foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				if (renderer == null || renderer.sharedMesh == null) continue;
				Matrix4x4[] bindposes;
				// Meshes whose bindposes cannot be read are skipped.
				try { bindposes = renderer.sharedMesh.bindposes; } catch { continue; }
				Transform[] bones = renderer.bones;
				if (bones == null || bindposes == null || bindposes.Length != bones.Length) continue;
				for (int j = 0; j < bones.Length; j++)
					if (bones[j] != null && set.Contains(bones[j]) && !dictionary.ContainsKey(bones[j]))
						dictionary[bones[j]] = bindposes[j].inverse;
			}
			if (!dictionary.ContainsKey(a.up) || !dictionary.ContainsKey(a.fo) || !dictionary.ContainsKey(a.ha)) return false;
			// Rotation built from a matrix's z and y columns.
			System.Func<Matrix4x4, Quaternion> rot = (m) => Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
			// The arm roll's bind rotation falls back to the upper arm's; an arm roll without a
			// bind pose is dropped so Solve leaves it alone.
			a.qUpB = rot(dictionary[a.up]); a.qFoB = rot(dictionary[a.fo]); a.qHaB = rot(dictionary[a.ha]); a.qArmRollB = a.armRoll != null && dictionary.ContainsKey(a.armRoll) ? rot(dictionary[a.armRoll]) : a.qUpB; if (a.armRoll != null && !dictionary.ContainsKey(a.armRoll)) a.armRoll = null;
			List<Transform> bt = new List<Transform>(); List<Quaternion> br = new List<Quaternion>();
			foreach (Transform t in a.rolls) if (dictionary.ContainsKey(t)) { bt.Add(t); br.Add(rot(dictionary[t])); }
			a.rolls = bt.ToArray(); a.qRollB = br.ToArray();
			Vector3 pU = dictionary[a.up].GetColumn(3), pF = dictionary[a.fo].GetColumn(3), pH = dictionary[a.ha].GetColumn(3);
			// The hinge is the bind-pose bend-plane normal; a straight bind arm has none, and bind
			// stays off.
			Vector3 hinge = Vector3.Cross(pF - pU, pH - pF);
			if (hinge.sqrMagnitude < 1e-10f) return false;
			a.hinge = Quaternion.Inverse(a.qUpB) * hinge.normalized;
			// Each Rel maps LookRotation(bone direction, hinge) back to the bone's bind rotation,
			// so Solve can rebuild the bone from any new direction and hinge.
			a.qRest0 = Quaternion.Inverse(Quaternion.LookRotation(pH - pF, hinge.normalized)) * a.qHaB;
			a.qUpRel = Quaternion.Inverse(Quaternion.LookRotation(pF - pU, hinge.normalized)) * a.qUpB;
			a.qFoRel = Quaternion.Inverse(Quaternion.LookRotation(pH - pF, hinge.normalized)) * a.qFoB;
			return true;
		}

		// ---- frame --------------------------------------------------------
		void RimFrame()
		{
			C = wheel.TransformPoint(cL);
			N = wheel.TransformDirection(nL).normalized;
			WU = wheel.TransformDirection(uL); WU = (WU - N * Vector3.Dot(WU, N)).normalized;
			// WR is turned to agree with M.right, which keeps the frame right-handed as seen from
			// the seat.
			WR = Vector3.Cross(WU, N); if (Vector3.Dot(WR, M.right) < 0) WR = -WR;
			// CU is M.up flattened onto the rim, falling back to WU when M.up lies along N.
			CU = M.up - N * Vector3.Dot(M.up, N); CU = CU.sqrMagnitude > 1e-6f ? CU.normalized : WU;
			CR = Vector3.Cross(CU, N); if (Vector3.Dot(CR, M.right) < 0) CR = -CR;
			// Signed angle of the wheel's right direction in the fixed frame, which is 0 with the
			// wheel straight; CarClock adds it to convert wheel clocks into car clocks.
			wheelRot = Mathf.Atan2(Vector3.Dot(WR, CU), Vector3.Dot(WR, CR)) * Mathf.Rad2Deg;
		}

		// Hand pose at clock theta (wheel frame), roll phi + diagonal psi.
		void HandFor(Arm a, float th, float phi, float psi, out Quaternion q, out Vector3 W, out Vector3 P, out Vector3 outward, out Vector3 f, out Vector3 radial)
		{
			// ux points from the centre toward clock th; radial is the rim tangent, and outward is
			// ux rolled phi degrees about it.
			float s = th * Mathf.Deg2Rad;
			Vector3 ux = WR * Mathf.Cos(s) + WU * Mathf.Sin(s);
			radial = Vector3.Cross(ux, N).normalized;
			outward = Quaternion.AngleAxis(phi, radial) * ux;
			// The palm's up is -outward, so the palm faces the rim; the fingers run along D,
			// tilted psi degrees about R0 and mirrored per side.
			Vector3 R0 = -outward, D = -Vector3.Cross(radial, outward).normalized;
			f = Quaternion.AngleAxis(psi * a.side, R0) * D;
			q = Quaternion.LookRotation(f, R0) * a.qHandRel;
			// P is the palm target, 12 mm beyond the tube surface; W backs off the scaled palm
			// offset to give the wrist target.
			P = C + ux * RcAt(th) + outward * (tube + 12f / 1000f);
			W = P - q * (a.palm * a.hs);
		}
		// ---- plan: continuous score, coarse-to-fine -----------------------
		Vector3 PoleBase(Arm a) { return M.right * a.side * 0.45f - M.up * 0.85f - M.forward * 0.2f; }
		float CarClock(float thWheel) { return thWheel + wheelRot; }   // rim frame -> car frame
		/// <summary>
		/// Wraps into [-180, 180]; for example, 350 becomes -10 and -200 becomes 160.
		/// </summary>
		static float Wrap180(float a) { a %= 360; if (a > 180) a -= 360; if (a < -180) a += 360; return a; }

		// Score = reach + elbow and wrist preferences + distance from home
		// + change from the current plan + interior clearance.
		// Preferences are penalties, never constraints.
		float Cost(Arm a, float th, float phi, float psi, float sw, bool hits,
					 out float tw, out float fe, out float dv, out float cl, out float shortBy)
		{
			// Outputs are zeroed so that early returns leave them at 0.
			tw = fe = dv = cl = shortBy = 0;
			if (spokes > 0)
			{
				// With spokes, a clock on a spoke or on an arc other than the locked one costs
				// 100000, which any real candidate beats.
				int arc = ArcOf(th);
				if (arc <= 0 || (a.gInit && arc != a.arcId)) return 100000;
			}
			Quaternion q; Vector3 W, P, o, f, rr;
			HandFor(a, th, phi, psi, out q, out W, out P, out o, out f, out rr);
			Vector3 S = a.up.position, d = W - S;
			float x1 = a.l1, x2 = a.l2, p = d.magnitude;
			if (p < 1e-4f) return 1e6f;
			// A target past the arm's reach, compared against the budget the
			// final solve actually uses (0.985).
			shortBy = Mathf.Max(0f, p - 0.985f * (x1 + x2));
			float reach = 50f * shortBy;   // 5 cm short is unusable, not poor
			// Reach is clamped so the law of cosines stays valid, placing the elbow as if the
			// wrist were just reachable.
			float Ve = Mathf.Clamp(p, Mathf.Abs(x1 - x2) + 1e-4f, (x1 + x2) * 0.999f);
			Vector3 u = d / p;
			// Shoulder angle from the law of cosines; the elbow E lies on the pole direction swung
			// sw degrees about the shoulder-to-wrist line.
			float cosA = Mathf.Clamp((x1 * x1 + Ve * Ve - x2 * x2) / (2f * x1 * Ve), -1f, 1f);
			float sinA = Mathf.Sqrt(1f - cosA * cosA);
			Vector3 toP = PoleBase(a);
			Vector3 projAway = toP - u * Vector3.Dot(toP, u);
			if (projAway.sqrMagnitude < 1e-8f) return 1e6f;
			projAway.Normalize();
			Vector3 lat = Vector3.Cross(u, projAway);
			float swr = sw * Mathf.Deg2Rad;
			Vector3 Vv = projAway * Mathf.Cos(swr) + lat * Mathf.Sin(swr);
			Vector3 Vp = S + u * Ve;
			Vector3 E = S + u * (x1 * cosA) + Vv * (x1 * sinA);
			// Penalties apply when the elbow points more than 0.3 up or forward, or more than 0.1
			// toward the body's midline.
			float side = Vector3.Dot(Vv, M.right) * a.side;
			float fr = Vector3.Dot(Vv, M.up), fa = Vector3.Dot(Vv, M.forward);
			float cost = reach + 0.004f * Mathf.Abs(sw) + 5f * (Mathf.Max(0, fr - 0.30f) + Mathf.Max(0, fa - 0.30f) + Mathf.Max(0, -0.10f - side));
			tw = a.bind ? TwistOf(a, S, E, Vp, q) : 0;
			// Twist beyond 45 degrees costs 0.02 per degree, and beyond 80 degrees another 0.05
			// per degree.
			cost += 0.02f * Mathf.Max(0, Mathf.Abs(tw) - 45) + Deadband * Mathf.Max(0, Mathf.Abs(tw) - 80);
			// Wrist flexion and deviation of the forearm against the hand.
			Vector3 foNow = (Vp - E).normalized, neutral = (P - W).normalized;
			Vector3 axisF = -o, axisS = Vector3.Cross(axisF, neutral).normalized;
			// fe is the bend of the forearm toward or away from the palm, and dv the sideways
			// bend, both measured against the neutral wrist-to-palm direction.
			fe = Mathf.Atan2(-Vector3.Dot(foNow, axisF), Vector3.Dot(foNow, neutral)) * Mathf.Rad2Deg;
			dv = Mathf.Atan2(Vector3.Dot(foNow, axisS), Vector3.Dot(foNow, neutral)) * Mathf.Rad2Deg;
			cost += 0.02f * Mathf.Max(0, Mathf.Abs(fe) - 30) + Deadband * Mathf.Max(0, Mathf.Abs(fe) - 60)
					+ 0.03f * Mathf.Max(0, Mathf.Abs(dv) - PhiNat) + 0.06f * Mathf.Max(0, Mathf.Abs(dv) - 30);
			// Signed distance from home on the car clock; with home 8 and a car clock of 355, dTh
			// is -13.
			float dTh = Wrap180(CarClock(th) - a.home);
			cost += 0.004f * Mathf.Abs(dTh) + 0.002f * Mathf.Abs(phi - PhiNat) + 0.008f * Mathf.Abs(psi);
			// Spoke under the hand costs 0.06 per degree; without a set home, going below home on
			// the arm's own side costs extra.
			cost += 0.06f * SpokeOver(th) + (homeSet ? 0 : 0.004f * Mathf.Max(0, -dTh * a.side));
			if (!round)
			{
				if (ProfAt(th) <= 0) cost += 5;   // flagged: under the hub
				// Shaped wheel: drift from the grip's own home on the wheel.
				cost += 0.02f * Mathf.Max(0, Mathf.Abs(Wrap180(th - HomeW(a))) - 12);
			}
			// Hysteresis against the current plan; a change of elbow swing costs five times more
			// when the arm is almost straight (sinA under 0.35).
			if (a.gInit) cost += 0.02f * Mathf.Abs(Wrap180(th - a.cTh)) + 0.004f * Mathf.Abs(phi - a.cPhi)
									 + 0.004f * Mathf.Abs(psi - a.cPsi) + (sinA >= 0.35f ? 0.006f : 0.03f) * Mathf.Abs(sw - a.cSw);
			if (hits && fieldReady)
			{
				// Penetration of the upper arm (55 mm, last three quarters), the forearm (45 mm,
				// first 90%) and the fingertips and wrist (20 mm).
				cl = Tube(S, E, 55f / 1000f, 4, 0.25f, 1f) + Tube(E, Vp, 45f / 1000f, 5, 0, 0.9f)
				   + Mathf.Max(0, 20f / 1000f - Dist(P + f * Deadband)) + Mathf.Max(0, 20f / 1000f - Dist(W));
				cost += 40f * cl; // cl metres
			}
			return cost;
		}
		/// <summary>
		/// Whether th lies nearer home than the current plan, measured on the wheel clock for
		/// shaped wheels and on the car clock for round ones.
		/// </summary>
		bool Closer(Arm a, float th)
		{
			if (!round) return Mathf.Abs(Wrap180(th - HomeW(a))) < Mathf.Abs(Wrap180(a.cTh - HomeW(a)));
			return Mathf.Abs(Wrap180(CarClock(th) - a.home)) < Mathf.Abs(Wrap180(CarClock(a.cTh) - a.home));
		}
		float HomeW(Arm a) { return a.side < 0 ? homeWL : homeWR; }
		/// <summary>
		/// Search window: 75 degrees either side of the car home on round wheels, 30 degrees of the
		/// wheel home on shaped ones.
		/// </summary>
		bool InWindow(Arm a, float th) { return round ? Mathf.Abs(Wrap180(CarClock(th) - a.home)) <= 75 : Mathf.Abs(Wrap180(th - HomeW(a))) <= 30; }
		/// <summary>
		/// Builds the hand's rest rotation for this elbow bend, splits the remaining rotation into
		/// swing and twist about the forearm, and returns the twist in degrees within [-180, 180].
		/// </summary>
		static float TwistOf(Arm a, Vector3 A, Vector3 E, Vector3 T, Quaternion handRot)
		{
			Vector3 up1 = T - E, fwd = Vector3.Cross(E - A, T - E);
			if (up1.sqrMagnitude < 1e-8f || fwd.sqrMagnitude < 1e-10f) return 0;
			Quaternion q0 = Quaternion.LookRotation(up1, fwd) * a.qRest0;
			Quaternion r = handRot * Quaternion.Inverse(q0);
			Vector3 ax = up1.normalized;
			Vector3 o = new Vector3(r.x, r.y, r.z);
			Vector3 proj = ax * Vector3.Dot(o, ax);
			Quaternion t = new Quaternion(proj.x, proj.y, proj.z, r.w);
			float mag = Mathf.Sqrt(t.x * t.x + t.y * t.y + t.z * t.z + t.w * t.w);
			if (mag < 1e-6f) return 180;
			float tw = 2 * Mathf.Atan2(proj.magnitude * Mathf.Sign(Vector3.Dot(proj, ax)), r.w) * Mathf.Rad2Deg;
			if (tw > 180) tw -= 360; if (tw < -180) tw += 360;
			return tw;
		}
		/// <summary>
		/// A full scan runs on the first plan and then every 8 frames, with the arms 4 frames apart
		/// through slot; a dwell cancels both searches. The chosen plan goes into c, and the g
		/// values ease toward it.
		/// </summary>
		void Plan(Arm a, int slot)
		{
			bool doScan = !a.gInit || (frame + slot * 4) % 8 == 0;
			// Dwell: if the wheel has not turned and the shoulder has not
			// moved (below 3 mm) since the last plan, skip the search.
			Vector3 so = M.InverseTransformPoint(a.up.position);
			bool dwell = a.gInit && a.pSet
					 && Mathf.Abs(Mathf.DeltaAngle(wheelRot, a.pWheel)) < 0.5f
					 && (so - a.pShoulder).sqrMagnitude < 0.003f * 0.003f;
			if (dwell) { doScan = false; planSkips++; }
			else { a.pWheel = wheelRot; a.pShoulder = so; a.pSet = true; planRuns++; }
			// The search starts from the current plan, so a skipped search keeps it unchanged.
			float bestC = float.MaxValue, bTh = a.cTh, bPhi = a.cPhi, bPsi = a.cPsi, bSw = a.cSw;
			// Local search around the current plan; moving costs a deadband.
			if (a.gInit && !dwell)
			{
				// 81 neighbours in steps of 5, 7.5, 6.25 and 5 degrees. A move must stay in the
				// window or come nearer home, and it pays Deadband, so the plan changes only for a
				// clear gain.
				for (int dT = -1; dT <= 1; dT++) for (int dp = -1; dp <= 1; dp++) for (int dq = -1; dq <= 1; dq++) for (int dw = -1; dw <= 1; dw++)
						{
							float cth = a.cTh + dT * 5;
							float cph = Mathf.Clamp(a.cPhi + dp * 7.5f, PhiMin, PhiMax), cps = Mathf.Clamp(a.cPsi + dq * 6.25f, -PsiMax, PsiMax), csw = Mathf.Clamp(a.cSw + dw * 5f, -90f, 90f);
							if (dT != 0 || dp != 0 || dq != 0 || dw != 0) if (!InWindow(a, cth) && !Closer(a, cth)) continue;
							float c = Cost(a, cth, cph, cps, csw, true, out _, out _, out _, out _, out _) + (dT != 0 || dp != 0 || dq != 0 || dw != 0 ? Deadband : 0);
							if (c < bestC) { bestC = c; bTh = cth; bPhi = cph; bPsi = cps; bSw = csw; }
						}
			}
			if (doScan)
			{
				List<float[]> best = new List<float[]>();
				// Coarse grid of 9 clocks × 9 rolls × 5 diagonals × 5 swings (2025 candidates),
				// scored without clearance, keeping the best six.
				for (float th = -60; th <= 60.01f; th += PhiNat) for (float phi = PhiMin; phi <= PhiMax + 0.01f; phi += PhiNat)
							for (float psi = -PsiMax; psi <= PsiMax + 0.01f; psi += PsiMax / 2)
								for (float sw = -60; sw <= 60.01f; sw += 30)
								{
									float th2 = round ? a.home + th - wheelRot : HomeW(a) + th * 0.5f;   // seek measured on the wheel clock in both shapes
									float c = Cost(a, th2, phi, psi, sw, false, out _, out _, out _, out _, out _);
									if (best.Count < 6 || c < best[best.Count - 1][0]) { best.Add(new[] { c, th2, phi, psi, sw }); best.Sort((x, y) => x[0].CompareTo(y[0])); if (best.Count > 6) best.RemoveAt(6); }
								}
				float scanC = float.MaxValue, gth = 0, gph = 0, gp = 0, gsw = 0;
				// Each of the six is refined over 7 elbow swings with clearance turned on.
				foreach (float[] c2 in best)
					for (float sw = c2[4] - PhiNat; sw <= c2[4] + 15.01f; sw += 5)   // refine the elbow swing with clearance
					{
						float c = Cost(a, c2[1], c2[2], c2[3], sw, true, out _, out _, out _, out _, out _);
						if (c < scanC) { scanC = c; gth = c2[1]; gph = c2[2]; gp = c2[3]; gsw = sw; }
					}
				// After the first plan, the scan wins only if it beats the local result by 0.15.
				if (!a.gInit || scanC < bestC - 0.15f) { bestC = scanC; bTh = gth; bPhi = gph; bPsi = gp; bSw = gsw; }
			}
			a.cTh = bTh; a.cPhi = bPhi; a.cPsi = bPsi; a.cSw = bSw;
			// Frame-rate independent easing fraction: about 0.095 at 60 fps.
			float e = 1 - Mathf.Exp(-6f * Time.deltaTime);
			// The first plan snaps the smoothed values and locks the arc.
			if (!a.gInit) { a.gTh = bTh; a.gPhi = bPhi; a.gPsi = bPsi; a.gSw = bSw; a.gInit = true; a.arcId = ArcOf(bTh); }
			else
			{
				float dth = Wrap180(bTh - a.gTh);
				if (spokes > 0 && SpokeBetween(a.gTh, a.gTh + dth)) dth = dth > 0 ? dth - 360 : dth + 360;   // go the grip way round
				// The clock moves at most 180 degrees per second; roll and diagonal are capped at
				// 120 and swing at 150.
				a.gTh += Mathf.Clamp(dth * e, -180f * Time.deltaTime, 180f * Time.deltaTime);
				a.gPhi = Mathf.MoveTowards(a.gPhi, a.gPhi + (bPhi - a.gPhi) * e, 120f * Time.deltaTime);
				a.gPsi = Mathf.MoveTowards(a.gPsi, a.gPsi + (bPsi - a.gPsi) * e, 120f * Time.deltaTime);
				a.gSw = Mathf.MoveTowards(a.gSw, a.gSw + (bSw - a.gSw) * e, 150f * Time.deltaTime);
			}
			a.spoke = SpokeOver(a.gTh);
			// Re-scores the smoothed pose to fill the diagnostics.
			Cost(a, a.gTh, a.gPhi, a.gPsi, a.gSw, true, out float twp, out float fe, out float dv, out float clear, out _);
			a.twp = twp; a.fe = fe; a.wdev = dv; a.clear = clear;
			string desc = a.gPhi > 35 ? "palm behind" : a.gPhi < -15 ? "knuckles forward" : "wrapped";
			if (Mathf.Abs(a.gPsi) > 12) desc += " diagonal";
			float dT2 = Wrap180(CarClock(a.gTh) - a.home);
			if (Mathf.Abs(dT2) > 20) desc += dT2 * a.side < 0 ? " low" : " high";
			a.style = desc;
		}
		// Does the path from t0 to t1 cross a spoke?  More than three
		// consecutive spoke degrees count as a crossing.
		bool SpokeBetween(float t0, float t1)
		{
			// Walks the shorter way in 1-degree samples.
			if (spokes == 0 || arc == null) return false;
			float d = Wrap180(t1 - t0);
			int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(d)));
			int run = 0;
			for (int i = 0; i <= n; i++)
				if (ArcOf(t0 + d * i / n) <= 0) { if (++run > 3) return true; }
				else run = 0;
			return false;
		}

		// ---- solve: two-bone IK, sweep the elbow circle -------------------
		//   Elbow jitter     mm travelled per frame at the joint, worst kept.
		//   Forearm shake    second difference of the elbow position.
		static void Track(Arm a, Vector3 le)
		{
			// The first call only seeds the history.
			if (!a.jInit) { a.prevE = le; a.prevE2 = le; a.jInit = true; return; }
			float v = (le - a.prevE).magnitude * 1000;
			float sh = (le - 2 * a.prevE + a.prevE2).magnitude * 1000;
			a.prevE2 = a.prevE; a.prevE = le;
			a.jit = Mathf.Lerp(a.jit, v, 0.1f); a.jitMax = Mathf.Max(a.jitMax, a.jit);
			a.shake = Mathf.Lerp(a.shake, sh, 0.1f); a.shakeMax = Mathf.Max(a.shakeMax, a.shake);
		}
		/// <summary>
		/// Call once per frame after Init; RimFrame must run first because both arms read C, N, WU,
		/// WR and wheelRot.
		/// </summary>
		public void Step()
		{
			frame++;
			RimFrame();
			DoArm(L, 0); DoArm(R, 1);
		}
		void DoArm(Arm a, int slot)
		{
			Plan(a, slot);
			Quaternion q; Vector3 W, P, o, f, rr;
			HandFor(a, a.gTh, a.gPhi, a.gPsi, out q, out W, out P, out o, out f, out rr);
			a.o = o; a.fdir = f; a.axis = rr;
			if (a.collar != null)
			{
				// the shoulder takes up reach the arm cannot
				float over = Vector3.Distance(a.up.position, W) - 0.97f * a.len;
				// over is how far the wrist target lies past 97% of the arm length.
				if (over > 0)
				{
					Vector3 u = a.up.position - a.collar.position, v = W - a.collar.position;
					float d = u.magnitude;
					if (d > 1e-3f && Vector3.Cross(u, v).sqrMagnitude > 1e-10f)
					{
						// The collar turns toward the wrist by the smallest of 20 degrees, the
						// angle between, and 1.5 × over/d in degrees; over = 0.02 and d = 0.15
						// give about 11.5 degrees.
						float th = Mathf.Min(20, Vector3.Angle(u, v), Mathf.Rad2Deg * over / d * 1.5f);
						a.collar.rotation = Quaternion.AngleAxis(th, Vector3.Cross(u, v).normalized) * a.collar.rotation;
					}
				}
			}
			// The pole is rebuilt as in Cost, so the solved elbow matches the scored one.
			Vector3 Sv = a.up.position, dd = (W - Sv).normalized;
			Vector3 toP = PoleBase(a), pr = toP - dd * Vector3.Dot(toP, dd);
			pr = pr.sqrMagnitude > 1e-8f ? pr.normalized : toP;
			Vector3 lat = Vector3.Cross(dd, pr);
			float sw = a.gSw * Mathf.Deg2Rad;
			Vector3 V2 = pr * Mathf.Cos(sw) + lat * Mathf.Sin(sw);
			a.shortBy = Solve(a, W, q, V2);
			Vector3 Ef = a.fo.position, Wf = a.ha.position;
			a.flex = Vector3.Angle(Ef - Sv, Wf - Ef);
			Track(a, M.InverseTransformPoint(Ef) - M.InverseTransformPoint(Sv));
			Vector3 peU = Ef - Sv - dd * Vector3.Dot(Ef - Sv, dd);
			peU = peU.sqrMagnitude > 1e-8f ? peU.normalized : Vector3.zero;
			// Elbow direction perpendicular to the shoulder-to-wrist line, in M's axes with x
			// mirrored per side, for the log.
			a.edir = new Vector3(Vector3.Dot(peU, M.right) * a.side, Vector3.Dot(peU, M.up), Vector3.Dot(peU, M.forward));
			float s2 = a.gTh * Mathf.Deg2Rad;
			Vector3 radial = WR * Mathf.Cos(s2) + WU * Mathf.Sin(s2);
			// Wraps around the rim's centre-line point at the hand's clock, with the tangent and
			// outward from HandFor.
			Wrap(a, C + radial * RcAt(a.gTh), rr, o);
		}
		// Two-bone solve toward the wrist target t with the elbow toward the
		// pole; forearm roll bones share the twist.  Returns how far short.
		static float Solve(Arm arm, Vector3 t, Quaternion handRot, Vector3 pole)
		{
			// Shared by DoArm and RestArm; it rotates bones in place and ends with the hand set to
			// handRot exactly.
			Transform up = arm.up, fo = arm.fo, ha = arm.ha;
			// The arm roll keeps its bind offset from the upper arm.
			if (arm.bind && arm.armRoll != null) arm.armRoll.rotation = up.rotation * Quaternion.Inverse(arm.qUpB) * arm.qArmRollB;
			Vector3 S = up.position, E0 = fo.position, H0 = ha.position;
			float d0 = (E0 - S).magnitude, h0 = (H0 - E0).magnitude;
			if (d0 < 1e-4f || h0 < 1e-4f) return 0f;
			Vector3 w = t - S;
			float p = w.magnitude;
			if (p < 1e-4f) return 0f;
			// p - Ve is the returned shortfall; Ve is capped at 99.9% of the bone lengths.
			float Ve = Mathf.Clamp(p, Mathf.Abs(d0 - h0) + 1e-4f, (d0 + h0) * 0.999f);
			Vector3 u = w / p;
			// The pole is projected off the reach line, falling back to the current elbow and then
			// to down.
			Vector3 eff = pole - u * Vector3.Dot(pole, u);
			if (eff.sqrMagnitude < 1e-8f) eff = E0 - S - u * Vector3.Dot(E0 - S, u);
			if (eff.sqrMagnitude < 1e-8f) eff = Vector3.down;
			eff.Normalize();
			float cosA = Mathf.Clamp((d0 * d0 + Ve * Ve - h0 * h0) / (2f * d0 * Ve), -1f, 1f);
			float sinA = Mathf.Sqrt(1f - cosA * cosA);
			Vector3 E1 = S + u * (d0 * cosA) + eff * (d0 * sinA);
			Vector3 Vp = S + u * Ve;
			// Swings the upper arm by the least rotation that puts the elbow at E1.
			up.rotation = Quaternion.FromToRotation(E0 - S, E1 - S) * up.rotation;
			// With bind data, the upper arm and forearm are rebuilt from hinge frames instead,
			// which also fixes their roll.
			if (arm.bind)
			{
				Vector3 hg = Vector3.Cross(E1 - S, Vp - E1);
				if (hg.sqrMagnitude > 1e-10f)
				{
					up.rotation = Quaternion.LookRotation(E1 - S, hg) * arm.qUpRel;
					if (arm.armRoll != null) arm.armRoll.rotation = up.rotation * Quaternion.Inverse(arm.qUpB) * arm.qArmRollB;
					fo.rotation = Quaternion.LookRotation(Vp - fo.position, hg) * arm.qFoRel;
				}
			}
			// Swings the forearm so the wrist lands on Vp.
			fo.rotation = Quaternion.FromToRotation(ha.position - fo.position, Vp - fo.position) * fo.rotation;
			if (arm.bind)
			{
				// Splits the needed hand rotation, relative to the forearm, into a twist about the
				// forearm and spreads it over the roll bones by RollShare.
				Quaternion fr = fo.rotation * Quaternion.Inverse(arm.qFoB), target = handRot * Quaternion.Inverse(fr * arm.qHaB);
				Vector3 F = (Vp - fo.position).normalized;
				Vector3 gv = new Vector3(target.x, target.y, target.z);
				Vector3 proj = F * Vector3.Dot(gv, F);
				Quaternion tw = new Quaternion(proj.x, proj.y, proj.z, target.w);
				float mag = Mathf.Sqrt(tw.x * tw.x + tw.y * tw.y + tw.z * tw.z + tw.w * tw.w);
				float twisted = 0;
				if (mag > 1e-6f)
				{
					tw = new Quaternion(tw.x / mag, tw.y / mag, tw.z / mag, tw.w / mag);
					tw.ToAngleAxis(out twisted, out Vector3 ax);
					if (Vector3.Dot(ax, F) < 0) twisted = -twisted;
					if (twisted > 180) twisted -= 360;
					if (twisted < -180) twisted += 360;
				}
				arm.twist = twisted;
				for (int i = 0; i < arm.rolls.Length; i++)
					arm.rolls[i].rotation = Quaternion.AngleAxis(twisted * RollShare[Mathf.Min(i, RollShare.Length - 1)], F) * fr * arm.qRollB[i];
			}
			// The hand is set last, so it always gets exactly the requested rotation.
			ha.rotation = handRot;
			// Shortfall in metres, which is 0 when the target lies within 99.9% of reach.
			return Mathf.Max(0, p - Ve);
		}

		// Distance of a point from the rim's tube centre line.
		static float GDist(Vector3 p, Vector3 p0, Vector3 ax) { Vector3 d = p - p0; return (d - ax * Vector3.Dot(d, ax)).magnitude; }
		// Clock angle of a point about the rim tube.
		static float GPhi(Vector3 p, Vector3 p0, Vector3 e, Vector3 o)
		{ Vector3 d = p - p0; return Mathf.Atan2(Vector3.Dot(d, e), Vector3.Dot(d, o)) * Mathf.Rad2Deg; }
		/// <summary>
		/// Signed angle from u to v about axis, after both are projected onto the plane normal to
		/// axis.
		/// </summary>
		static float SAng(Vector3 u, Vector3 v, Vector3 axis)
		{
			u -= axis * Vector3.Dot(u, axis); v -= axis * Vector3.Dot(v, axis);
			return Mathf.Atan2(Vector3.Dot(Vector3.Cross(u, v), axis), Vector3.Dot(u, v)) * Mathf.Rad2Deg;
		}
		/// <summary>
		/// For each finger, every joint scans flexion in 2-degree steps within its limits. It keeps
		/// the angle whose next joint lies nearest tube + 9.5 mm from the tube centre line while
		/// moving 2–120 degrees around the tube.
		/// </summary>
		void Wrap(Arm a, Vector3 p0, Vector3 ax, Vector3 o)
		{
			// Cache keys are wheel-local, so a car that moves whole still hits; the tolerances are
			// 1.5 mm and 0.75 degrees.
			Quaternion iq = Quaternion.Inverse(wheel.rotation);
			Vector3 palmW = iq * (a.ha.position - wheel.position);
			Quaternion handRot = iq * a.ha.rotation;
			// The finger wrap is cached on where the hand is on the wheel and
			// how it is oriented; an unchanged hand restores the last result.
			if (a.wrapQ != null && a.wrapQ.Length == a.chains.Count
					  && (palmW - a.wrapP).sqrMagnitude < 1.5e-3f * 1.5e-3f
					  && Quaternion.Angle(handRot, a.wrapR) < 0.75f)
			{
				for (int ci = 0; ci < a.chains.Count; ci++)
				{
					Transform[] ch = a.chains[ci];
					Quaternion[] wq = a.wrapQ[ci];
					for (int i = 0; i < 3; i++) ch[i].localRotation = wq[i];
				}
				a.gap = a.wrapGap;
				wrapHits++;
				return;
			}
			wrapSolves++;
			// e is the direction around the tube; tipSign picks which way counts as forward from
			// the finger direction, and the thumb goes the other way.
			Vector3 e = Vector3.Cross(ax, o), r0 = -o;
			float tipSign = Vector3.Dot(e, a.fdir) >= 0 ? 1f : -1f;
			float target = tube + 9.5f / 1000f, gapSum = 0;
			int n2 = 0;
			// Fingers bend about the index-to-pinky axis, the thumb about the rim axis.
			Vector3 acrossU = (a.idx1.position - a.pinky1.position).normalized;
			for (int ci = 0; ci < a.chains.Count; ci++)
			{
				Transform[] ch = a.chains[ci];
				Quaternion[] rest = a.baseRot[ci];
				// Restoring rest makes each frame's flexion absolute rather than accumulated.
				for (int i = 0; i < 3; i++) ch[i].localRotation = rest[i];   // flexion from neutral each frame
				bool thumb = ci == a.thumb;
				float[] lim = thumb ? LimT : LimF;
				float sgn = thumb ? -tipSign : tipSign;
				Vector3 chainU = (ch[0].position - a.meta[ci].position).normalized;
				Vector3 raw = thumb ? a.axis : acrossU;
				Vector3 piv = Vector3.Dot(Vector3.Cross(raw, chainU), r0) >= 0 ? raw : -raw;  // about the back of the wheel always
				for (int i = 0; i < 3; i++)
				{
					Vector3 Pj = ch[i].position;
					Vector3 arm2 = ch[i + 1].position - Pj;
					// aw is the joint's current bend about piv; each candidate limit angle th2
					// becomes the relative turn relb.
					float aw = SAng(i == 0 ? chainU : (ch[i].position - ch[i - 1].position).normalized, arm2, piv);
					float phi0 = GPhi(Pj, p0, e, o);
					float best = 0, bestCost = float.MaxValue;
					float face = 0, faceBest = float.MinValue; bool faced = false;
					for (float th2 = lim[2 * i]; th2 <= lim[2 * i + 1] + 0.01f; th2 += 2)
					{
						float relb = th2 - aw;
						Vector3 Pn = Pj + Quaternion.AngleAxis(relb, piv) * arm2;
						float gd = GDist(Pn, p0, ax), circ = Mathf.DeltaAngle(phi0, GPhi(Pn, p0, e, o)) * sgn;
						// Keeps the farthest-around candidate that clears the tube, for use when
						// none fits the window.
						if (gd >= target - 2e-3f && circ > faceBest) { faceBest = circ; face = relb; faced = true; }
						if (gd < target - 2e-3f || circ < 2 || circ > 120) continue;
						float cost = Mathf.Abs(gd - target) + 4e-5f * Mathf.Abs(th2);
						if (cost < bestCost) { bestCost = cost; best = relb; }
					}
					// Fallback: the farthest clear candidate, or else the current bend clamped
					// into the limits.
					if (bestCost == float.MaxValue) best = faced ? face : Mathf.Clamp(aw, lim[2 * i], lim[2 * i + 1]) - aw;
					ch[i].rotation = Quaternion.AngleAxis(best, piv) * ch[i].rotation;
				}
				// The gap is the mean fingertip distance from the target tube.
				gapSum += Mathf.Abs(GDist(ch[3].position, p0, ax) - target); n2++;
			}
			a.gap = n2 > 0 ? gapSum / n2 : 0;
			// Store the solved local rotations for the cache.
			if (a.wrapQ == null || a.wrapQ.Length != a.chains.Count)
			{
				a.wrapQ = new Quaternion[a.chains.Count][];
				for (int ci = 0; ci < a.chains.Count; ci++) a.wrapQ[ci] = new Quaternion[3];
			}
			for (int ci = 0; ci < a.chains.Count; ci++)
			{
				Transform[] ch = a.chains[ci];
				for (int i = 0; i < 3; i++) a.wrapQ[ci][i] = ch[i].localRotation;
			}
			// These keys are what the cache test at the top compares against.
			a.wrapP = palmW;
			a.wrapR = handRot;
			a.wrapGap = a.gap;
		}

		// ---- rest gesture -------------------------------------------------
		// Hands resting along each thigh, palm down, fingers slightly curled.
		public bool InitRest()
		{
			// Sets up rest mode on its own and needs no Fit; it requires both arms and both leg
			// chains.
			L = GetArm("Left", -1); R = GetArm("Right", 1);
			upLegL = Find(root, "LeftUpLeg"); legL = Find(root, "LeftLeg");
			upLegR = Find(root, "RightUpLeg"); legR = Find(root, "RightLeg");
			restReady = L != null && R != null && upLegL != null && legL != null && upLegR != null && legR != null;
			if (restReady) { thighL = ThighRadius(upLegL, legL); thighR = ThighRadius(upLegR, legR); }
			return restReady;
		}
		float ThighRadius(Transform up, Transform knee)
		{
			// Thigh skin radius measured on the bind pose: vertices weighted to
			// the thigh bone in the middle of the up->knee segment,
			// perpendicular distance, 90th percentile.
			List<float> rs = new List<float>();
			// Uses only readable meshes that skin both bones; vertices need at least half their
			// weight on the thigh and must lie 40–70% of the way down.
			foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				Mesh msh = smr.sharedMesh;
				if (msh == null || !msh.isReadable) continue;
				Transform[] bones = smr.bones;
				if (bones == null) continue;
				int iu = Array.IndexOf(bones, up), ik = Array.IndexOf(bones, knee);
				if (iu < 0 || ik < 0) continue;
				Matrix4x4[] binds;
				Vector3[] verts;
				BoneWeight[] w;
				try { binds = msh.bindposes; verts = msh.vertices; w = msh.boneWeights; }
				catch { continue; }
				if (binds == null || verts == null || w == null || w.Length != verts.Length) continue;
				if (iu >= binds.Length || ik >= binds.Length) continue;
				Vector3 upB = binds[iu].inverse.GetColumn(3), knB = binds[ik].inverse.GetColumn(3);
				Vector3 ax = knB - upB;
				float len = ax.magnitude;
				if (len < 50f / 1000f) continue;
				ax /= len;
				for (int i = 0; i < verts.Length; i++)
				{
					BoneWeight q = w[i];
					float u2 = (q.boneIndex0 == iu ? q.weight0 : 0) + (q.boneIndex1 == iu ? q.weight1 : 0)
							 + (q.boneIndex2 == iu ? q.weight2 : 0) + (q.boneIndex3 == iu ? q.weight3 : 0);
					if (u2 < 0.5f) continue;
					Vector3 v = verts[i] - upB;
					float t = Vector3.Dot(v, ax) / len;
					if (t < 0.4f || t > 0.7f) continue;
					rs.Add((v - ax * (t * len)).magnitude);
				}
			}
			// With fewer than 20 samples it returns DMax (0.12 m); otherwise the 90th percentile
			// clamped to 70–200 mm.
			if (rs.Count < 20) return DMax;
			rs.Sort();
			return Mathf.Clamp(rs[(int)(0.9f * (rs.Count - 1))], 70f / 1000f, 200f / 1000f);
		}
		/// <summary>
		/// doorSide's sign moves one hand further down its thigh, to 0.62 of hip-to-knee instead of
		/// 0.5.
		/// </summary>
		public void StepRest(float doorSide)
		{
			frame++;
			RestArm(L, upLegL, legL, doorSide < 0 ? 0.62f : 0.5f, thighL, ref restW, ref restQ);
			RestArm(R, upLegR, legR, doorSide > 0 ? 0.62f : 0.5f, thighR,
					ref restWR, ref restQR);
			// After the first frame, RestArm eases instead of snapping.
			restInit = true;
		}
		void RestArm(Arm a, Transform hip, Transform knee, float along, float thick, ref Vector3 Wsm, ref Quaternion Qsm)
		{
			Vector3 hp = hip.position, kn = knee.position;
			Vector3 ax = kn - hp; float len = ax.magnitude;
			if (len < 1e-3f) return;
			ax /= len;
			Vector3 outw = M.up - ax * Vector3.Dot(M.up, ax);
			outw = outw.sqrMagnitude > 1e-6f ? outw.normalized : M.up;
			// Palm target: along the thigh, thigh radius + 12 mm toward M.up, and 15 mm toward the
			// arm's side.
			Vector3 Pt = hp + ax * (len * along) + outw * (thick + 12f / 1000f) + M.right * a.side * 15f / 1000f;
			Vector3 R0 = -outw;
			// The fingers run down the thigh, turned 12 degrees about the up direction, mirrored
			// per side.
			Vector3 fd = Quaternion.AngleAxis(-a.side * 12, outw) * ax;
			fd = (fd - R0 * Vector3.Dot(fd, R0)).normalized;
			Quaternion q = Quaternion.LookRotation(fd, R0) * a.qHandRel;
			Vector3 target = Pt - q * (a.palm * a.hs);
			if (!restInit) { Wsm = target; Qsm = q; }
			else
			{
				// Easing fraction of about 0.125 at 60 fps.
				float e = 1 - Mathf.Exp(-8 * Time.deltaTime);
				Wsm = Vector3.Lerp(Wsm, target, e);
				Qsm = Quaternion.Slerp(Qsm, q, e);
			}
			// The rest pole points further back than the driving pole.
			Vector3 pole = M.right * a.side * 0.35f - M.up * 0.80f - M.forward * 0.45f;
			a.shortBy = Solve(a, Wsm, Qsm, pole);
			// Diagnostics for the rest pose.
			Vector3 S = a.up.position, E = a.fo.position, Wf = a.ha.position;
			a.flex = Vector3.Angle(E - S, Wf - E);
			Track(a, M.InverseTransformPoint(E) - M.InverseTransformPoint(S));
			// Fingers curl a touch on the thigh.
			Vector3 across = (a.idx1.position - a.pinky1.position).normalized;
			Vector3 piv = -outw;
			for (int ci = 0; ci < a.chains.Count; ci++)
			{
				Transform[] ch = a.chains[ci];
				Quaternion[] rest = a.baseRot[ci];
				bool thumb = ci == a.thumb;
				for (int i = 0; i < 3; i++) ch[i].localRotation = rest[i];
				Vector3 chainU = (ch[0].position - a.meta[ci].position).normalized;
				Vector3 pv = Vector3.Dot(Vector3.Cross(across, chainU), piv) >= 0 ? across : -across;
				// Fixed curl per joint in degrees, applied about the index-to-pinky axis.
				float[] curl = thumb ? new[] { 6f, 10f, 6f } : new[] { 12f, 18f, 12f };
				for (int i = 0; i < 3; i++)
					ch[i].rotation = Quaternion.AngleAxis(curl[i], pv) * ch[i].rotation;
			}
			a.style = "resting on the thigh";
		}
		/// <summary>
		/// One rest-mode line per call, in degrees, cm and mm; it resets only jitMax.
		/// </summary>
		public string RestLine()
		{
			string one(Arm a) { return "elbow flex " + a.flex.ToString("F0") + ", forearm twist " + a.twist.ToString("F0")
				+ ", arm short " + (a.shortBy * 100).ToString("F1") + " cm, elbow movement " + a.jit.ToString("F1") + " mm/frame (worst " + a.jitMax.ToString("F1") + "), shake " + a.shake.ToString("F2"); }
			string s = cls + " passenger hands on the thighs (thigh " + (thighL * 100).ToString("F1") + " / " + (thighR * 100).ToString("F1") + " cm)"
				+ " | L " + one(L) + " | R " + one(R);
			L.jitMax = 0; R.jitMax = 0;
			return s;
		}
		/// <summary>
		/// One steering-mode line per call; shortfall, clearance and gap are printed in
		/// centimetres, and the worst elbow values reset afterwards.
		/// </summary>
		public string LogLine()
		{
			string one(Arm a)
			{
				return a.style + " at " + Wrap180(CarClock(a.gTh)).ToString("F0")
					+ " deg (roll " + a.gPhi.ToString("F0") + ", diagonal " + a.gPsi.ToString("F0") + ")"
					+ ", elbow flex " + a.flex.ToString("F0") + " points " + a.edir.ToString("F2")
					+ ", forearm twist " + a.twist.ToString("F0") + " (predicted " + a.twp.ToString("F0") + ")"
					+ ", wrist up/down " + a.fe.ToString("F0") + " side " + a.wdev.ToString("F0")
					+ ", arm short " + (a.shortBy * 100).ToString("F1") + " cm"
					+ ", interior in the way " + (a.clear * 100).ToString("F1") + ", fingertips off the rim " + (a.gap * 100).ToString("F1") + " cm"
					+ ", elbow movement " + a.jit.ToString("F1") + " mm/frame (worst " + a.jitMax.ToString("F1") + ")"
					+ ", shake " + a.shake.ToString("F2") + " (worst " + a.shakeMax.ToString("F2") + ")"
					+ ", over a spoke " + a.spoke.ToString("F0") + " deg";
			}
			string s = cls + ": wheel turned " + wheelRot.ToString("F0") + " deg, interior field "
				   + (fieldReady ? fieldTris + " triangles" : "not ready")
				   + " | L " + one(L) + " | R " + one(R);
			L.jitMax = 0; R.jitMax = 0; L.shakeMax = 0; R.shakeMax = 0;
			return s;
		}
		/// <summary>
		/// Raw profile, spoke flags, and cL, nL and uL for offline inspection.
		/// </summary>
		public string ShapeDump()
		{
			// Rim profile, spoke bins and the wheel frame, one line each.
			System.Text.StringBuilder sb = new System.Text.StringBuilder("prof");
			if (prof != null) foreach (float f in prof) sb.Append(" " + f.ToString("F4"));
			sb.Append("\nspk");
			if (spk != null) foreach (bool b in spk) sb.Append(b ? " 1" : " 0");
			sb.Append("\nframe " + cL.x.ToString("F5") + " " + cL.y.ToString("F5") + " " + cL.z.ToString("F5")
				+ " " + nL.x.ToString("F5") + " " + nL.y.ToString("F5") + " " + nL.z.ToString("F5")
				+ " " + uL.x.ToString("F5") + " " + uL.y.ToString("F5") + " " + uL.z.ToString("F5"));
			return sb.ToString();
		}
		/// <summary>
		/// Each spoke segment is printed as a degree range with an exclusive end; bins 10–12 print
		/// 30-39.
		/// </summary>
		public string ShapeLine()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Print each spoke segment once, from its first bin, so a segment
			// that wraps past 0/360 prints whole.
			for (int i = 0; i < 120; i++)
			{
				if (spk == null || !spk[i] || spk[(i + 119) % 120]) continue;   // start of a segment
				int e = i;
				while (spk[(e + 1) % 120] && e - i < 119) e++;
				sb.Append(" " + (i * 3) + "-" + ((e + 1) * 3));
			}
			return cls + ": wheel " + shape + ", column axis from the " + axisSrc
				 + (axisDiff >= 0 ? " (" + axisDiff.ToString("F0") + " deg from the mesh's own)" : "")
				 + ", spokes " + spokes + (spokes > 0 ? " at" + sb + " deg" : "")
				 + ", hands " + homeWL.ToString("F0") + " / " + homeWR.ToString("F0") + " deg";
		}
	}
}
