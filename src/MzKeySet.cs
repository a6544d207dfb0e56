/*
 * Declares a keyboard-only action set for the controls menu, built from the static pending Def
 * array. CreateActions makes one action per Def, gives it menu data and its group, and stores it
 * back in the Def. CreateDefaultKeyboardBindings then binds each Def's key to that action. pending
 * must hold the Defs before CreateActions runs.
 */
using System.Collections.Generic;
using InControl;

namespace BriteNor
{
    // ===== an action set of its own keys in the controls menu =====
    public class MzKeySet : PlayerActionsBase
    {
        /// <summary>
        /// One key: action id, menu name, default key and menu group. act is filled in by
        /// CreateActions.
        /// </summary>
        public class Def
        {
            public string id, name;
            public Key key;
            public PlayerActionData.ActionGroup grp;
            public PlayerAction act;
        }

        public static Def[] pending;
        readonly List<Def> defs = new List<Def>();
        public readonly string label;

        public MzKeySet(string name, string label, Def[] list) { Name = name; this.label = label; }

        public override void CreateActions()
        {
            foreach (Def d in pending)
            {
                d.act = CreatePlayerAction(d.id);
                // The name serves as both display texts.
                d.act.UserData = new PlayerActionData.ActionUserData(d.name, d.name + " ", d.grp,
                    PlayerActionData.EAppliesToInputType.KbdMouseOnly, true, false, false, true);
                defs.Add(d);
            }
        }

        public override void CreateDefaultKeyboardBindings()
        {
            // Uses the actions that CreateActions stored, so it must run after that.
            foreach (Def d in defs) d.act.AddDefaultBinding(d.key);
        }

        public override void CreateDefaultJoystickBindings() { }
    }
}
