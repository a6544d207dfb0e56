/*
 * The add-on's debug switch. On is true while the environment variable PELLAVIO_DEBUG is "1", the
 * same test that MzCamInit, MzTrace and MzDischarger make, and gates the extra log lines.
 */
using System;

namespace BriteNor
{
    public static class MzDbg
    {
        /// <summary>
        /// Read at each use, like MzDischarger's own switch, so it follows the variable as it is
        /// now.
        /// </summary>
        public static bool On
        {
            get { return Environment.GetEnvironmentVariable("PELLAVIO_DEBUG") == "1"; }
        }
    }
}
