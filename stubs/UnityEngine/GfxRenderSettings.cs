// Stand-in for Unity's RenderSettings: the scene's fog, held so it reads back (nothing is drawn).
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static float fogDensity = 0.01f;
    }
}
