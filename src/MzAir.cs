/*
 * Holds fixed strings: a version number and two resource paths under the mod folder.
 */
using System;

namespace BriteNor
{
    public static class MzAir
    {
        public const string Version = "1.22.3";
        public const string Bundle = "#@modfolder(BriteNor):Resources/mzair.unity3d?";
        public const string Sounds = "#@modfolder(BriteNor):Resources/mzairsounds.unity3d?";
    }
}
