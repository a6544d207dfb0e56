/*
 * Holds the armour settings for one vehicle class; Parse builds them from a comma-separated
 * key:value string.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BriteNor {
    public class MzArmorCfg {
        public string cls;
        public string modPath;
        public string label = "Armour";
        public string sndBreak = "";
        public int shield = 10000;
        public bool riders = true;
        public static MzArmorCfg Parse(string cls, string v, string modPath) {
            MzArmorCfg a = new MzArmorCfg {
                cls = cls,
                modPath = modPath
            };
            // Keys are case-insensitive and unknown keys are ignored. A part with no colon, or an
            // empty key (colon first), is skipped.
            foreach (string part in v.Split(',')) {
                int c = part.IndexOf(':');
                if (c <= 0) {
                    continue;
                }
                string k = part.Substring(0, c).Trim().ToLowerInvariant();
                string val = part.Substring(c + 1).Trim();
                float f;
                // Example: 'shield:2500.7' gives 2500 and 'shield:-5' gives 0. A non-numeric
                // shield leaves the value at 10000.
                bool isNum = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
                switch (k) {
                    case "shield":
                        if (isNum) {
                            a.shield = Mathf.Max(0, (int)f);
                        }
                        break;
                    case "riders":
                        // Any riders value other than protect, in any case, turns riders off.
                        a.riders = val.ToLowerInvariant() == "protect";
                        break;
                    case "sndbreak":
                        a.sndBreak = val;
                        break;
                    case "label":
                        a.label = val;
                        break;
                }
            }
            return a;
        }
    }
}
