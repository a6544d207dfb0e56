// Stand-in for Unity's Animator and AvatarIKGoal: no animation is evaluated; the state asked for
// and the playback speed are held so they read back.
namespace UnityEngine
{
    public enum AvatarIKGoal
    {
        LeftHand = 2,
        RightHand = 3
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        internal string hostState;
        internal float hostNormalizedTime;

        public void Play(string stateName, int layer, float normalizedTime)
        {
            hostState = stateName;
            hostNormalizedTime = normalizedTime;
        }

        // Advances the held state by deltaTime at the current speed (in state lengths of 1 s).
        public void Update(float deltaTime)
        {
            hostNormalizedTime += deltaTime * speed;
        }
    }
}
