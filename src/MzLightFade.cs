/*
 * Lowers a Light's intensity from i0 to zero over time seconds, then destroys the whole
 * GameObject.
 */
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Fades a light out over its time and destroys it; a flickering light
    /// wavers with noise and drops off in the last quarter.
    /// </summary>
    public class MzLightFade : MonoBehaviour
    {
        public bool flicker;
        public float time = 0.1f;
        public float i0 = 5f;
        private float t0;
        private Light li;

        private void Start()
        {
            t0 = Time.time;
            li = GetComponent<Light>();
        }

        private void Update()
        {
            // k is the elapsed fraction. time is floored at 0.01 s so the division never uses
            // zero.
            float k = (Time.time - t0) / Mathf.Max(0.01f, time);
            if (k >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // A steady light falls quadratically: at k 0.5 it is a quarter of i0. A flickering
            // light stays between 70% and 100% of i0 until k 0.75, then ramps linearly to zero.
            li.intensity = flicker
                ? i0 * (0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 9f, 0f)) * Mathf.Clamp01((1f - k) * 4f)
                : i0 * (1f - k) * (1f - k);
        }
    }
}
