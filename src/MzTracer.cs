/*
 * Draws a bright streak with a LineRenderer that runs from 'from' to 'to' over a time set by
 * distance, then destroys itself. from, to, mat and width must be set before Start runs.
 */
using System;
using UnityEngine;

namespace BriteNor
{
    // a short-lived tracer streak running from one point to another
    public class MzTracer : MonoBehaviour
    {
        public Vector3 from, to;
        public Material mat;
        public float width = 0.07f;
        LineRenderer lr;
        float t0, dur;

        void Start()
        {
            lr = gameObject.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (mat != null) lr.sharedMaterial = mat;
            lr.startColor = new Color(1f, 0.85f, 0.5f, 1f);
            lr.endColor = new Color(1f, 0.35f, 0.1f, 0.6f);
            t0 = Time.time;
            // The streak moves at 1000 m/s, so 200 m takes 0.2 s; anything under 30 m lasts 0.03
            // s, and anything over 500 m lasts 0.5 s.
            dur = Mathf.Clamp(Vector3.Distance(from, to) / 1000f, 0.03f, 0.5f);
            Step();
        }

        void Update()
        {
            Step();
        }

        void Step()
        {
            // Step runs once in Start as well, so the line has positions on its first frame.
            float f = (Time.time - t0) / dur;
            if (f >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
            Vector3 d = to - from;
            float len = d.magnitude;
            Vector3 dir = len > 0.01f ? d / len : Vector3.forward;
            // The head starts 8% along the path, and the tail trails it by at most 7 m.
            Vector3 head = from + d * Mathf.Clamp01(f + 0.08f);
            Vector3 tail = head - dir * Mathf.Min(7f, len * Mathf.Clamp01(f + 0.08f));
            lr.SetPosition(0, tail);
            lr.SetPosition(1, head);
        }
    }
}
