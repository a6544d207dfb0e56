/*
 * Two static classes act on the local pilot of a jet. Start arms MzAirChute when the pilot bails
 * out. Its Tick, called repeatedly, caps the fall speed and clears the fall record until the chute
 * ends. Patch hooks player damage once, so hits are logged and the abandoned jet's hits are
 * refused. MzAirHazard.Tick polls the primary player, using MzAirChute.Active for the chute. It
 * saves the biome hazard timers on going airborne, keeps them raised while airborne and restores
 * them on return.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // While a pilot who bailed out of a jet is under a chute, hold their descent to a
    // steady sink speed. Keep the fall anchor at the current height so the first landed
    // frame does not read as having fallen far.
    // Shift (either side): dive faster to land quicker.
    public static class MzAirChute
    {
        /// <summary>
        /// Speeds per second, scaled by Time.fixedDeltaTime in Tick; at a step of 0.02 s this gives
        /// -0.1 normally and -0.4 with Shift.
        /// </summary>
        public const float SinkRate = 5f;
        public const float FastSink = 20f;
        private static EntityPlayerLocal who;
        private static float since;
        private static float watchUntil;
        private static bool done;

        /// <summary>
        /// Setting who makes Active true, which also keeps MzAirHazard holding the timers after the
        /// pilot leaves the jet.
        /// </summary>
        public static void Start(EntityPlayerLocal p, int jet)
        {
            who = p;
            since = 0f;
            jetId = jet;
        }

        // True while the pilot is under this chute.
        public static bool Active { get { return who != null; } }

        // Entity id of the jet the pilot left; its damage to the pilot under the chute is refused.
        private static int jetId = -1;

        public static void Patch()
        {
            // done is set before the attempt, so a failed lookup or patch is not retried.
            if (done) return;
            done = true;
            try
            {
                MethodInfo mine = typeof(EntityPlayerLocal).GetMethod("DamageEntity", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo pre = typeof(MzAirChute).GetMethod("Pre", BindingFlags.NonPublic | BindingFlags.Static);
                if (mine == null || pre == null)
                {
                    Log.Warning("[PellavioAir] pilot damage watch off: EntityPlayerLocal.DamageEntity not found");
                    return;
                }
                new Harmony("pellavio.f117.pilot").Patch(mine, prefix: new HarmonyMethod(pre));
                Log.Out("[PellavioAir] pilot damage watch on (EntityPlayerLocal.DamageEntity)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioAir] pilot damage watch off: " + e.Message);
            }
        }

        // Refuses damage from the pilot's own jet while under the chute. Every hit taken
        // in the jet, under the chute or shortly after landing goes to the log, so a fatal
        // hit says what did it.
        private static bool Pre(EntityPlayerLocal __instance, DamageSource _damageSource, int _strength, ref int __result)
        {
            try
            {
                bool inJet = __instance.AttachedToEntity is EntityMzPlane;
                bool under = who == __instance;
                // Returning true runs the original damage. Outside the jet, the chute and the
                // post-landing window, nothing is logged.
                if (!inJet && !under && (Time.time > watchUntil)) return true;
                int by = _damageSource != null ? _damageSource.getEntityId() : -1;
                // jetId >= 0 keeps the default -1, which a sourceless hit also gives, from ever
                // counting as the pilot's own jet.
                bool own = under && _damageSource != null && by == jetId && jetId >= 0;
                Log.Out("[PellavioAir] pilot hit: " + _strength + " " + (_damageSource != null ? _damageSource.damageType + " / " + _damageSource.GetSource() : "no source") + ", from entity " + by + (_damageSource != null && _damageSource.BuffClass != null ? ", buff " + _damageSource.BuffClass.Name : "") + (inJet ? ", in the jet" : under ? ", under the parachute " + since.ToString("F1") + " s" : ", after landing") + (own ? ": own jet, refused" : ""));
                // Zero result and false skip the original DamageEntity entirely, so the pilot
                // loses nothing.
                if (own) { __result = 0; return false; }
            }
            catch (Exception e) { Log.Warning("[PellavioAir] pilot damage watch: " + e.Message); }
            // If logging throws, the damage still goes through unchanged.
            return true;
        }

        public static void Tick()
        {
            if (who == null) return;
            since += Time.deltaTime;
            vp_FPController fp = who.vp_FPController;
            // Ground and water count only after the first second. The chute also ends on death,
            // reattaching to an entity or after 180 seconds.
            if (fp == null || who.IsDead() || who.AttachedToEntity != null || since > 180f
                || (since > 1f && (who.onGround || who.IsInWater())))
            {
                who = null;
                watchUntil = Time.time + 20f; // keep logging hits for a while after landing
                return;
            }
            // Zeroing the fall distance and anchoring the controller's max height at the current y
            // each tick makes landing measure almost no drop.
            who.fallDistance = 0f;
            fp.m_MaxHeight = fp.Transform.position.y;
            // The fast dive needs at least one second under the chute and no busy UI.
            float target = -((since > 1f && (MzIn.Key(KeyCode.LeftShift) || MzIn.Key(KeyCode.RightShift))
                               && !MzAirPlanes.UiBusy()) ? MzAirChute.FastSink : MzAirChute.SinkRate) * Time.fixedDeltaTime;
            // Falling at -0.5 against a target of -0.1 is clamped to -0.1. At -0.05 the speed is
            // left alone.
            if (fp.m_FallSpeed < target) fp.m_FallSpeed = target; // m_FallSpeed is negative going down;
        } //   only slow the fall, never speed it up
    }

    // While the pilot is in a jet or under the chute, the biome hazard timers are held
    // above their maximum. Once back on the ground, the timers saved at takeoff are
    // given back, capped at the maximum.
    public static class MzAirHazard
    {
        /// <summary>
        /// Indices here match saved and both loops over 4.
        /// </summary>
        private static readonly string[] Biomes = { "Burnt", "Desert", "Snow", "Wasteland" };
        private static readonly float[] saved = new float[4];
        private static bool on;
        private static float next;
        private static EntityPlayerLocal who;

        public static void Tick()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            // With no player, state is dropped without restoring the timers.
            if (p == null || p.Buffs == null) { on = false; who = null; return; }
            bool inAir = !p.IsDead() && (p.AttachedToEntity is EntityMzPlane || MzAirChute.Active);
            if (inAir)
            {
                // The snapshot is taken only on going airborne or when the primary player changes.
                if (!on || who != p)
                {
                    on = true;
                    who = p;
                    next = 0f;
                    for (int i = 0; i < 4; i++)
                        saved[i] = p.Buffs.GetCustomVar("$" + Biomes[i] + "HazardTimer");
                    Log.Out("[PellavioAir] biome hazards held off the pilot (timers " + saved[0].ToString("F0") + " / "
                        + saved[1].ToString("F0") + " / " + saved[2].ToString("F0") + " / " + saved[3].ToString("F0") + ")");
                }
                // next was zeroed above, so the first pass applies at once; later passes run every
                // half second.
                if (Time.time < next) return;
                next = Time.time + 0.5f;
                for (int i = 0; i < 4; i++)
                {
                    float full = p.Buffs.GetCustomVar("$" + Biomes[i] + "HazardTimerMax");
                    // With a maximum of 100, a timer of 102 is below 103 and is set to 105, while
                    // 104 is left as is. A zero maximum leaves that biome untouched.
                    if (full > 0f && p.Buffs.GetCustomVar("$" + Biomes[i] + "HazardTimer") < full + 3f)
                        p.Buffs.SetCustomVar("$" + Biomes[i] + "HazardTimer", full + 5f, true, CVarOperation.set);
                }
                return;
            }
            if (on)
            {
                on = false;
                // Restores only for the same, living player. A saved 150 against a maximum of 100
                // gives back 100.
                if (who == p && !p.IsDead())
                    for (int i = 0; i < 4; i++)
                    {
                        float full = p.Buffs.GetCustomVar("$" + Biomes[i] + "HazardTimerMax");
                        if (full > 0f) p.Buffs.SetCustomVar("$" + Biomes[i] + "HazardTimer", Mathf.Min(saved[i], full), true, CVarOperation.set);
                    }
                Log.Out("[PellavioAir] biome hazard timers given back to the pilot");
                who = null;
            }
        }
    }
}
