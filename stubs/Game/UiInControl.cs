// Stand-in for the game's input library (namespace InControl): keys, key bindings, actions and
// action sets. An action is pressed while any of its bound keys is held; keys are read through
// UnityEngine.Input, so the host's key state drives every action.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using UnityEngine;

namespace InControl
{
    // The keyboard keys an action can be bound to (names as the engine's KeyCode names them).
    public enum Key
    {
        None,
        A,
        D,
        G,
        H,
        J,
        K,
        L,
        R,
        S,
        V,
        W,
        Z,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        Alpha0,
        Space,
        LeftShift,
        LeftControl,
        LeftAlt,
        UpArrow,
        DownArrow,
        LeftArrow,
        RightArrow,
        Period,
        Comma
    }

    // One source that can press an action.
    public abstract class BindingSource
    {
        // The text shown for the binding, e.g. "Left Alt".
        public abstract string Name { get; }

        // The text stored for the binding in a saved action set.
        internal abstract string SaveText { get; }

        internal abstract bool IsHeld();

        internal abstract bool WentDown();

        internal abstract bool WentUp();
    }

    // A binding to one keyboard key.
    public class KeyBindingSource : BindingSource
    {
        static readonly Dictionary<Key, KeyCode> codes = new Dictionary<Key, KeyCode>();

        public readonly Key Control;

        public KeyBindingSource(Key control)
        {
            Control = control;
        }

        public override string Name
        {
            get { return DisplayName(Control); }
        }

        internal override string SaveText
        {
            get { return Control.ToString(); }
        }

        // The engine key of the same name; None when the engine has no such key.
        internal static KeyCode CodeOf(Key key)
        {
            KeyCode code;
            if (!codes.TryGetValue(key, out code))
            {
                if (!Enum.TryParse(key.ToString(), out code))
                {
                    code = KeyCode.None;
                }
                codes[key] = code;
            }
            return code;
        }

        internal static string DisplayName(Key key)
        {
            if (key == Key.None)
            {
                return "";
            }
            if (key == Key.Period)
            {
                return ".";
            }
            if (key == Key.Comma)
            {
                return ",";
            }
            string s = key.ToString();
            if (s.StartsWith("Alpha") && s.Length == 6)
            {
                return s.Substring(5);
            }
            // "LeftAlt" -> "Left Alt"
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]))
                {
                    b.Append(' ');
                }
                b.Append(s[i]);
            }
            return b.ToString();
        }

        internal override bool IsHeld()
        {
            KeyCode c = CodeOf(Control);
            return c != KeyCode.None && Input.GetKey(c);
        }

        internal override bool WentDown()
        {
            KeyCode c = CodeOf(Control);
            return c != KeyCode.None && Input.GetKeyDown(c);
        }

        internal override bool WentUp()
        {
            KeyCode c = CodeOf(Control);
            return c != KeyCode.None && Input.GetKeyUp(c);
        }
    }

    // One named action of a set, pressed through its bindings.
    public class PlayerAction
    {
        readonly List<BindingSource> bindings = new List<BindingSource>();
        readonly List<BindingSource> defaultBindings = new List<BindingSource>();

        public readonly string Name;
        public readonly PlayerActionSet Owner;

        // Whatever the owner attaches (the game keeps its menu data here).
        public object UserData;

        public PlayerAction(string name, PlayerActionSet owner)
        {
            Name = name;
            Owner = owner;
        }

        public ReadOnlyCollection<BindingSource> Bindings
        {
            get { return bindings.AsReadOnly(); }
        }

        // A default binding is also bound at once.
        public void AddDefaultBinding(Key control)
        {
            KeyBindingSource b = new KeyBindingSource(control);
            defaultBindings.Add(b);
            bindings.Add(b);
        }

        public void AddBinding(BindingSource binding)
        {
            if (binding != null)
            {
                bindings.Add(binding);
            }
        }

        public void ClearBindings()
        {
            bindings.Clear();
        }

        bool Live
        {
            get { return Owner == null || Owner.Enabled; }
        }

        // Held now through any binding.
        public bool IsPressed
        {
            get
            {
                if (!Live)
                {
                    return false;
                }
                foreach (BindingSource b in bindings)
                {
                    if (b.IsHeld())
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // Went down this frame.
        public bool WasPressed
        {
            get
            {
                if (!Live)
                {
                    return false;
                }
                foreach (BindingSource b in bindings)
                {
                    if (b.WentDown())
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // Let go this frame, with no other binding still holding it.
        public bool WasReleased
        {
            get
            {
                if (!Live || IsPressed)
                {
                    return false;
                }
                foreach (BindingSource b in bindings)
                {
                    if (b.WentUp())
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal string SaveText()
        {
            StringBuilder s = new StringBuilder();
            foreach (BindingSource b in bindings)
            {
                if (s.Length > 0)
                {
                    s.Append('+');
                }
                s.Append(b.SaveText);
            }
            return s.ToString();
        }
    }

    // A named set of actions; its bindings save to and load from one line of text
    // ("action=Key+Key;action=Key").
    public class PlayerActionSet
    {
        readonly List<PlayerAction> actions = new List<PlayerAction>();

        public string Name { get; set; }

        // Whatever the owner attaches (the game keeps its menu data here).
        public object UserData { get; set; }

        // A disabled set's actions read as not pressed.
        public bool Enabled { get; set; } = true;

        public ReadOnlyCollection<PlayerAction> Actions
        {
            get { return actions.AsReadOnly(); }
        }

        protected PlayerAction CreatePlayerAction(string name)
        {
            PlayerAction a = new PlayerAction(name, this);
            actions.Add(a);
            return a;
        }

        public string Save()
        {
            StringBuilder s = new StringBuilder();
            foreach (PlayerAction a in actions)
            {
                if (s.Length > 0)
                {
                    s.Append(';');
                }
                s.Append(a.Name).Append('=').Append(a.SaveText());
            }
            return s.ToString();
        }

        // Actions named in the text get exactly the keys listed there; others keep theirs.
        public void Load(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            foreach (string part in data.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string name = part.Substring(0, eq).Trim();
                PlayerAction a = actions.Find(x => x.Name == name);
                if (a == null)
                {
                    continue;
                }
                a.ClearBindings();
                foreach (string k in part.Substring(eq + 1).Split('+'))
                {
                    Key key;
                    if (Enum.TryParse(k.Trim(), out key) && key != Key.None)
                    {
                        a.AddBinding(new KeyBindingSource(key));
                    }
                }
            }
        }
    }
}
