/*
 * Lowers an AudioSource from its starting volume to silence over 3 s, beginning at seconds after
 * Start. The source is not stopped or destroyed afterwards.
 */
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Fades the audio source out over 3 s, starting "at" seconds after start.
    /// </summary>
    public class MzFadeAudio : MonoBehaviour
    {
        public float at;
        private float t0;
        private AudioSource source;
        private float v0;

        private void Start()
        {
            t0 = Time.time;
            source = GetComponent<AudioSource>();
            if (source != null)
                v0 = source.volume;
        }

        private void Update()
        {
            if (source == null)
                return;
            // For example, with at set to 2, at 3.5 s past is 1.5 and the volume is half of v0.
            float past = Time.time - t0 - at;
            if (past > 0f)
                source.volume = v0 * Mathf.Clamp01(1f - past / 3f);
        }
    }
}
