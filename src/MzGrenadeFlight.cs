/*
 * Moves one grenade by hand each frame rather than with a rigidbody. After its delay it reports
 * the launch to the owning MzDischarger. It then adds gravity to its velocity, raycasts the step
 * ahead, and hands the burst point back to the owner before destroying itself.
 */
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Flight of a discharged grenade: waits for its delay, then falls under
    /// gravity and bursts on the first hit, after 8 s, or below the world.
    /// Its own vehicle is ignored for the first 0.3 s of flight.
    /// </summary>
    public class MzGrenadeFlight : MonoBehaviour
    {
        public Vector3 vel;
        public float delay;
        public MzGrenadeKind g;
        public MzDischCfg cfg;
        public Transform vehicle;
        public int seed;
        public int shooter;
        public bool authority;
        public MzDischarger owner;
        private bool launched;
        /// <summary>
        /// Negative until the first Update, which starts the delay clock. At launch it is reset so
        /// it times the flight instead.
        /// </summary>
        private float t0 = -1f;

        private void Update()
        {
            if (!launched)
            {
                if (t0 < 0f)
                    t0 = Time.time;
                if (Time.time - t0 < delay)
                    return;
                launched = true;
                t0 = Time.time;
                if (owner != null)
                    owner.OnLaunch(cfg, transform.position, vel, g, gameObject);
            }
            // The step is capped at 0.05 s, so a long frame slows the flight rather than taking
            // one long jump.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float age = Time.time - t0;
            vel += Physics.gravity * dt;
            Vector3 move = vel * dt;
            float len = move.magnitude;
            if (len > 1e-05f)
            {
                RaycastHit hit = default(RaycastHit);
                bool found = false;
                // The ray covers this step plus 0.05 m. Because RaycastAll returns hits in no set
                // order, the nearest remaining hit is picked by hand.
                foreach (RaycastHit h in Physics.RaycastAll(transform.position, move / len,
                    len + 0.05f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (age < 0.3f && vehicle != null && h.transform.IsChildOf(vehicle))
                        continue;
                    if (!found || h.distance < hit.distance)
                    {
                        hit = h;
                        found = true;
                    }
                }
                // The world-height test adds Origin, because the transform is in shifted scene
                // coordinates.
                if (found || age > 8f || transform.position.y + Origin.position.y < -10f)
                {
                    // The burst point is moved 0.15 m off the surface along its normal.
                    Vector3 at = found ? hit.point + hit.normal * 0.15f : transform.position;
                    if (owner != null)
                        owner.Burst(cfg, g, at, seed, shooter, authority);
                    Destroy(gameObject);
                    return;
                }
                transform.position += move;
                // Points along the velocity and spins 400 degrees per second of flight about that
                // axis.
                transform.rotation = Quaternion.LookRotation(vel) * Quaternion.Euler(0f, 0f, age * 400f);
            }
        }
    }
}
