// Stand-in for the game's player action sets (PlayerActionsBase and the local player's, vehicle
// and permanent sets), their menu data (PlayerActionData), the manager that switches sets on and
// off (ActionSetManager), the platform's input manager and small input helpers.
using System.Collections.Generic;
using InControl;
using UnityEngine;

// A set that builds its actions and default bindings when it is made.
public abstract class PlayerActionsBase : PlayerActionSet
{
    internal static readonly PlayerActionData.ActionTab TabPlayer = new PlayerActionData.ActionTab("On foot", 10);
    internal static readonly PlayerActionData.ActionTab TabVehicle = new PlayerActionData.ActionTab("Vehicles", 20);
    internal static readonly PlayerActionData.ActionGroup GroupActions =
        new PlayerActionData.ActionGroup("Actions", "Actions ", 100, TabPlayer);
    internal static readonly PlayerActionData.ActionGroup GroupToolbelt =
        new PlayerActionData.ActionGroup("Toolbelt", "Toolbelt ", 110, TabPlayer);
    internal static readonly PlayerActionData.ActionGroup GroupVehicle =
        new PlayerActionData.ActionGroup("Driving", "Driving ", 200, TabVehicle);

    protected PlayerActionsBase()
    {
        CreateActions();
        CreateDefaultKeyboardBindings();
        CreateDefaultJoystickBindings();
    }

    public abstract void CreateActions();

    public abstract void CreateDefaultKeyboardBindings();

    public abstract void CreateDefaultJoystickBindings();

    // Gives an action the menu data of the game's own keys.
    internal static void Describe(PlayerAction a, string text, PlayerActionData.ActionGroup group, bool shown)
    {
        a.UserData = new PlayerActionData.ActionUserData(text, text, group,
            PlayerActionData.EAppliesToInputType.Both, true, false, !shown, true);
    }
}

// The local player's own actions, with the vehicle and permanent sets.
public class PlayerActionsLocal : PlayerActionsBase
{
    public PlayerAction Reload;
    readonly List<PlayerAction> inventorySlots = new List<PlayerAction>();

    public readonly PlayerActionsVehicle VehicleActions;
    public readonly PlayerActionsPermanent PermanentActions;

    public PlayerActionsLocal()
    {
        Name = "local";
        VehicleActions = new PlayerActionsVehicle();
        PermanentActions = new PlayerActionsPermanent();
    }

    public override void CreateActions()
    {
        Reload = CreatePlayerAction("Reload");
        Describe(Reload, "Reload", GroupActions, true);
        for (int i = 0; i < 10; i++)
        {
            PlayerAction a = CreatePlayerAction("InventorySlot" + (i + 1));
            Describe(a, "Toolbelt slot " + (i + 1), GroupToolbelt, true);
            inventorySlots.Add(a);
        }
    }

    public override void CreateDefaultKeyboardBindings()
    {
        Reload.AddDefaultBinding(Key.R);
        Key[] digits =
        {
            Key.Alpha1, Key.Alpha2, Key.Alpha3, Key.Alpha4, Key.Alpha5,
            Key.Alpha6, Key.Alpha7, Key.Alpha8, Key.Alpha9, Key.Alpha0
        };
        for (int i = 0; i < inventorySlots.Count; i++)
        {
            inventorySlots[i].AddDefaultBinding(digits[i]);
        }
    }

    public override void CreateDefaultJoystickBindings()
    {
    }

    // The toolbelt slot whose key went down this frame, or -1.
    public int InventorySlotWasPressed
    {
        get
        {
            for (int i = 0; i < inventorySlots.Count; i++)
            {
                if (inventorySlots[i].WasPressed)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}

// The driving actions.
public class PlayerActionsVehicle : PlayerActionsBase
{
    public PlayerAction MoveForward;
    public PlayerAction MoveBack;
    public PlayerAction MoveLeft;
    public PlayerAction MoveRight;

    public PlayerActionsVehicle()
    {
        Name = "vehicle";
    }

    public override void CreateActions()
    {
        MoveForward = CreatePlayerAction("VehicleMoveForward");
        MoveBack = CreatePlayerAction("VehicleMoveBack");
        MoveLeft = CreatePlayerAction("VehicleMoveLeft");
        MoveRight = CreatePlayerAction("VehicleMoveRight");
        Describe(MoveForward, "Drive forward", GroupVehicle, true);
        Describe(MoveBack, "Drive back", GroupVehicle, true);
        Describe(MoveLeft, "Steer left", GroupVehicle, true);
        Describe(MoveRight, "Steer right", GroupVehicle, true);
    }

    public override void CreateDefaultKeyboardBindings()
    {
        MoveForward.AddDefaultBinding(Key.W);
        MoveBack.AddDefaultBinding(Key.S);
        MoveLeft.AddDefaultBinding(Key.A);
        MoveRight.AddDefaultBinding(Key.D);
    }

    public override void CreateDefaultJoystickBindings()
    {
    }
}

// Actions that stay on whatever else is switched off.
public class PlayerActionsPermanent : PlayerActionsBase
{
    public PlayerAction Reload;

    public PlayerActionsPermanent()
    {
        Name = "permanent";
    }

    public override void CreateActions()
    {
        Reload = CreatePlayerAction("PermanentReload");
        Describe(Reload, "Reload", GroupActions, false);
    }

    public override void CreateDefaultKeyboardBindings()
    {
        Reload.AddDefaultBinding(Key.R);
    }

    public override void CreateDefaultJoystickBindings()
    {
    }
}

// Menu data of actions and sets for the options controls page.
public static class PlayerActionData
{
    public enum EAppliesToInputType
    {
        None,
        KbdMouseOnly,
        ControllerOnly,
        Both
    }

    // One tab of the controls page.
    public class ActionTab
    {
        public readonly string tabNameKey;
        public readonly int tabPriority;

        public ActionTab(string _tabNameKey, int _tabPriority)
        {
            tabNameKey = _tabNameKey;
            tabPriority = _tabPriority;
        }
    }

    // One block of actions on a tab.
    public class ActionGroup
    {
        public readonly string groupNameKey;
        public readonly string groupDescKey;
        public readonly int groupPriority;
        public readonly ActionTab actionTab;

        public ActionGroup(string _groupNameKey, string _groupDescKey, int _groupPriority, ActionTab _actionTab)
        {
            groupNameKey = _groupNameKey;
            groupDescKey = _groupDescKey;
            groupPriority = _groupPriority;
            actionTab = _actionTab;
        }
    }

    // What the controls page shows for one action.
    public class ActionUserData
    {
        public readonly string LocalizedName;
        public readonly string LocalizedDescription;
        public readonly ActionGroup actionGroup;
        public readonly EAppliesToInputType appliesToInputType;
        public readonly bool allowRebind;
        public readonly bool allowMultipleBindings;
        public readonly bool doNotDisplay;
        public readonly bool defaultOnStartup;

        public ActionUserData(string _name, string _description, ActionGroup _actionGroup,
            EAppliesToInputType _appliesToInputType, bool _allowRebind, bool _allowMultipleBindings,
            bool _doNotDisplay, bool _defaultOnStartup)
        {
            LocalizedName = _name;
            LocalizedDescription = _description;
            actionGroup = _actionGroup;
            appliesToInputType = _appliesToInputType;
            allowRebind = _allowRebind;
            allowMultipleBindings = _allowMultipleBindings;
            doNotDisplay = _doNotDisplay;
            defaultOnStartup = _defaultOnStartup;
        }
    }

    // The other sets whose keys count as a clash with this set's keys.
    public class ActionSetUserData
    {
        public readonly PlayerActionsBase[] bindingsConflictWithSet;

        public ActionSetUserData(params PlayerActionsBase[] _bindingsConflictWithSet)
        {
            bindingsConflictWithSet = _bindingsConflictWithSet;
        }
    }
}

// Switches action sets on and off: a set is enabled while it sits in the manager.
public class ActionSetManager
{
    readonly List<PlayerActionSet> sets = new List<PlayerActionSet>();

    public void Insert(PlayerActionSet _actionSet, int _index, string _debugName)
    {
        if (_actionSet == null)
        {
            return;
        }
        sets.Remove(_actionSet);
        sets.Insert(Mathf.Clamp(_index, 0, sets.Count), _actionSet);
        _actionSet.Enabled = true;
    }

    public void Remove(PlayerActionSet _actionSet, int _index, string _debugName)
    {
        if (_actionSet == null)
        {
            return;
        }
        sets.Remove(_actionSet);
        _actionSet.Enabled = false;
    }
}

// The platform's input: the action sets of the primary player.
public class PlayerInputManager
{
    public PlayerActionsLocal PrimaryPlayer { get; }

    public PlayerInputManager()
    {
        PrimaryPlayer = new PlayerActionsLocal();
    }
}

public static class InputUtils
{
    public static bool ShiftKeyPressed
    {
        get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
    }
}
