/*
 * Poses a rider's skeleton lying prone relative to a vehicle. Parse fills five vehicle-local
 * targets from a config string, and Init finds the named bones under root. Once both succeed, Step
 * is called every frame to rewrite the hips, neck and leg bones in world space so they reach the
 * targets. Inside Step the order matters: the hips move first, and the neck and legs aim from
 * positions read after that move. LogLine converts the landed positions back into M's space so
 * they can be compared with the targets.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace BriteNor
{
    // The prone driving pose, built from targets in the vehicle's M child local space and
    // written over the body's bones each frame:
    //   hips  placed at their target and turned so the neck lies along the line to the neck
    //         target, then rolled about that line so the shoulders lie along the vehicle's right;
    //   neck  re-aimed so the head lies toward the head target;
    //   legs  two-bone IK to the foot targets, knees bent down and a little outwards, the toes
    //         pointed back and down.
    public class MzProneCore
    {
        public Transform root;                  // the rider's body
        public Transform M;                     // the vehicle's M child
        /// <summary>
        /// The targets are given in M's local space, so each Step converts them to world space and
        /// the pose follows the vehicle as it moves and turns.
        /// </summary>
        public Vector3 hipsM;
        public Vector3 neckM;
        public Vector3 headM;
        public Vector3 footLM;
        public Vector3 footRM;

        /// <summary>
        /// Init fills these, and Step needs all of them except tl and tr; lsh and rsh are only used
        /// to measure the shoulder line for the roll.
        /// </summary>
        private Transform hips, neck, head, lsh, rsh;
        /// <summary>
        /// ul/ll/fl and ur/lr/fr are the thigh, calf and foot bones of the left and right leg. tl
        /// and tr may stay null, in which case Step skips aiming that foot's toes.
        /// </summary>
        private Transform ul, ll, fl, ur, lr, fr, tl, tr;

        /// <summary>
        /// Depth-first search by exact name: the transform itself is checked first, then its
        /// children in order. The first match wins, so a duplicated bone name resolves to the
        /// earliest one; the result is null when the name is absent.
        /// </summary>
        private static Transform Find(Transform t, string n)
        {
            if (t.name == n)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), n);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// root must be set before this call. The arm names are tried before the shoulder names.
        /// The result is false when any bone that Step uses without a null check is missing.
        /// </summary>
        public bool Init()
        {
            hips = Find(root, "Hips");
            neck = Find(root, "Neck");
            head = Find(root, "Head");
            lsh = Find(root, "LeftArm") ?? Find(root, "LeftShoulder");
            rsh = Find(root, "RightArm") ?? Find(root, "RightShoulder");
            ul = Find(root, "LeftUpLeg");
            ll = Find(root, "LeftLeg");
            fl = Find(root, "LeftFoot");
            ur = Find(root, "RightUpLeg");
            lr = Find(root, "RightLeg");
            fr = Find(root, "RightFoot");
            tl = Find(root, "LeftToeBase");
            tr = Find(root, "RightToeBase");
            return hips != null && neck != null && head != null && lsh != null && rsh != null &&
                   ul != null && ll != null && fl != null && ur != null && lr != null && fr != null;
        }

        // "hx,hy,hz;nx,ny,nz;kx,ky,kz;lx,ly,lz;rx,ry,rz"
        public static bool Parse(string v, MzProneCore c)
        {
            string[] seg = v.Split(';');
            // The fields of c are written only after all five triples parse, so a wrong segment
            // count, a triple without three parts or any bad number leaves c unchanged.
            if (seg.Length != 5)
            {
                return false;
            }
            Vector3[] r = new Vector3[5];
            for (int i = 0; i < 5; i++)
            {
                string[] p = seg[i].Split(',');
                if (p.Length != 3)
                {
                    return false;
                }
                float x, y, z;
                // The invariant culture reads a decimal point the same way under any locale, so
                // "0.1, -0.3,1e-1" gives (0.1, -0.3, 0.1).
                if (!float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                    !float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    return false;
                }
                r[i] = new Vector3(x, y, z);
            }
            c.hipsM = r[0];
            c.neckM = r[1];
            c.headM = r[2];
            c.footLM = r[3];
            c.footRM = r[4];
            return true;
        }

        public void Step()
        {
            // Init and Parse must both have succeeded first, because every bone here is used
            // without a null check.
            Vector3 o = M.TransformPoint(hipsM);
            Vector3 nk = M.TransformPoint(neckM);
            Vector3 hd = M.TransformPoint(headM);
            Vector3 up = M.up;
            Vector3 fwd = M.forward;
            Vector3 right = M.right;

            // hips at their target, turned so the neck lies along the line to the neck target
            hips.position = o;
            Vector3 lean = nk - o;
            Vector3 cur = neck.position - hips.position;
            // The rotation takes the current hips-to-neck vector onto the target direction.
            // Multiplying on the left applies it in world space, and the child chain swings along
            // with the hips.
            hips.rotation = Quaternion.FromToRotation(cur, lean) * hips.rotation;

            // roll about that line so the shoulders lie along the vehicle's right
            Vector3 lu = lean.normalized;
            // Both vectors are flattened onto the plane across the spine, so the roll twists only
            // about the spine and does not undo the aim just made.
            Vector3 shZ = Vector3.ProjectOnPlane(rsh.position - lsh.position, lu);
            Vector3 wantZ = Vector3.ProjectOnPlane(right, lu);
            // The roll is skipped when either projection is near zero, for example when the
            // vehicle's right lies along the spine, because the angle would be undefined there.
            if (shZ.sqrMagnitude > 1e-6f && wantZ.sqrMagnitude > 1e-6f)
            {
                hips.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(shZ, wantZ, lu), lu) * hips.rotation;
            }

            // head, after the chain has turned
            Vector3 nd = head.position - neck.position;
            // The neck and head positions are read after the hips have turned, so this aim starts
            // from the chain's new pose.
            neck.rotation = Quaternion.FromToRotation(nd, hd - neck.position) * neck.rotation;

            // the legs reach the foot targets with the knees bent down and a little outwards,
            // the toes pointed back and down
            TwoBone(ul, ll, fl, M.TransformPoint(footLM), -up - right * 0.15f);
            TwoBone(ur, lr, fr, M.TransformPoint(footRM), -up + right * 0.15f);
            // The toes aim back and half as much down. With fwd (0,0,1) and up (0,1,0), this
            // normalises to about (0,-0.45,-0.89).
            Vector3 want = (-fwd - up * 0.5f).normalized;
            if (tl != null)
            {
                // The foot turns until its foot-to-toe line lies along want.
                fl.rotation = Quaternion.FromToRotation(tl.position - fl.position, want) * fl.rotation;
            }
            if (tr != null)
            {
                fr.rotation = Quaternion.FromToRotation(tr.position - fr.position, want) * fr.rotation;
            }
        }

        // where each part landed, in vehicle-local space against the target, for the log
        public string LogLine()
        {
            Vector3 nk = M.InverseTransformPoint(neck.position);
            Vector3 hd = M.InverseTransformPoint(head.position);
            Vector3 fL = M.InverseTransformPoint(fl.position);
            Vector3 fR = M.InverseTransformPoint(fr.position);
            return "prone: neck " + nk.ToString("F2") + " (target " + neckM.ToString("F2") + "), head " + hd.ToString("F2") +
                ", feet " + fL.ToString("F2") + " " + fR.ToString("F2");
        }

        // two-bone IK: the knee bends to pole the given way, the thigh and the calf keep their length
        private static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 poleDir)
        {
            // Thigh and calf lengths are measured from the current pose on every call, not stored.
            float la = (b.position - a.position).magnitude;
            float lb = (c.position - b.position).magnitude;
            Vector3 ac = target - a.position;
            // The reach is clamped between 0.05 and just under the full leg length. A target out
            // of reach therefore leaves the leg nearly straight toward it, and the cosine below
            // stays in range.
            float len = Mathf.Clamp(ac.magnitude, 0.05f, la + lb - 0.002f);
            Vector3 u = ac.normalized;
            // The law of cosines gives the cosine of the hip angle between the target line and the
            // thigh. With la = lb = 0.5 and len = 0.8, it is (0.25+0.64-0.25)/0.8 = 0.8, so the
            // knee sits 0.4 along the line and 0.3 off it.
            float along = Mathf.Clamp((la * la + len * len - lb * lb) / (2f * la * len), -1f, 1f);
            // Removing the part of poleDir along the line leaves a perpendicular unit vector. If
            // poleDir lies along the line, it normalises to zero and the knee lands on the line.
            Vector3 poled = (poleDir - u * Vector3.Dot(poleDir, u)).normalized;
            Vector3 knee = a.position + u * (la * along) + poled * (la * Mathf.Sqrt(1f - along * along));
            // The thigh is turned to point at the computed knee.
            a.rotation = Quaternion.FromToRotation(b.position - a.position, knee - a.position) * a.rotation;
            // b.position is read after the thigh has turned, so the calf is aimed from the moved
            // knee at the clamped point a + u*len.
            b.rotation = Quaternion.FromToRotation(c.position - b.position, a.position + u * len - b.position) * b.rotation;
        }
    }
}
