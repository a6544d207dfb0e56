// Stand-in for the game's local player (EntityPlayerLocal) and the parts it is made of: the
// first-person camera (vp_FPCamera, on the child "Camera" with the Camera), the body controller
// (vp_FPController), the move controller that turns keys into movement, and the hand holding
// mode. The camera follows the mouse; in a vehicle it orbits the vehicle (third person) or sits
// at the head and looks by Yaw and Pitch as on foot (first person).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EntityPlayerLocal : EntityPlayer
{
    public Camera playerCamera;
    public vp_FPCamera vp_FPCamera;
    public vp_FPController vp_FPController;
    public PlayerMoveController MoveController;
    public Hand Hand;
    public bool bFirstPersonView = true;
    public bool AimingGun;
    public bool CancellingInventoryActions;
    public int vehiclePoseMode = -1;
    // The camera's pivot offset from the vehicle, as the vehicle last gave it.
    public Vector3 drivingCameraOffset = new Vector3(0f, 2f, -6f);

    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        Transform camT = transform.Find("Camera");
        GameObject camGo = camT != null ? camT.gameObject : new GameObject("Camera");
        // The camera rides under the player, so that it moves with the player (and with the seat
        // of a vehicle the player rides) in the same frame; vp_FPCamera places it each LateUpdate.
        camGo.transform.SetParent(transform, true);
        camGo.tag = "MainCamera";
        playerCamera = camGo.GetComponent<Camera>() ?? camGo.AddComponent<Camera>();
        vp_FPController = gameObject.GetComponent<vp_FPController>() ?? gameObject.AddComponent<vp_FPController>();
        vp_FPController.localPlayer = this;
        vp_FPCamera = camGo.GetComponent<vp_FPCamera>() ?? camGo.AddComponent<vp_FPCamera>();
        vp_FPCamera.FPController = vp_FPController;
        vp_FPCamera.Yaw = transform.eulerAngles.y;
        MoveController = gameObject.GetComponent<PlayerMoveController>() ?? gameObject.AddComponent<PlayerMoveController>();
        MoveController.player = this;
        Hand = new Hand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        return base.DamageEntity(_damageSource, _strength, _criticalHit, _impulseScale);
    }

    public void SetFirstPersonView(bool _bFirstPersonView, bool _bLerpPosition)
    {
        bFirstPersonView = _bFirstPersonView;
    }

    public void SetIKTargets(List<IKController.Target> _targets)
    {
        IKController ik = emodel != null ? emodel.GetComponentInChildren<IKController>() : null;
        if (ik != null)
        {
            ik.SetTargets(_targets);
        }
    }

    public void SetVehicleAnimation(int _animHash, int _pose)
    {
        if (emodel != null && emodel.avatarController != null)
        {
            emodel.avatarController.SetVehicleAnimation(_animHash, _pose);
        }
    }

    // Asks the ridden vehicle where the driving camera goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDrivingCameraPositions()
    {
        EntityVehicle v = AttachedToEntity as EntityVehicle;
        if (v != null)
        {
            drivingCameraOffset = v.GetCameraOffset(Time.deltaTime);
        }
    }

    protected override void OnAttached(EntityVehicle _vehicle, int _slot)
    {
        bFirstPersonView = false;
        vehiclePoseMode = _slot == 0 ? 0 : 1;
        SetVehicleAnimation(AvatarController.vehiclePoseHash, vehiclePoseMode);
        SetIKTargets(_vehicle.GetVehicle() != null ? _vehicle.GetVehicle().GetIKTargets(_slot) : null);
        Hand.SelectHoldingMode(Hand.HoldingMode.Passenger, 0f);
        _vehicle.CameraInit();
        if (vp_FPCamera != null)
        {
            vp_FPCamera.yaw3P = _vehicle.rotation.y;
            vp_FPCamera.pitch3P = 10f;
        }
    }

    protected override void OnDetached(EntityVehicle _vehicle)
    {
        bFirstPersonView = true;
        vehiclePoseMode = -1;
        SetVehicleAnimation(AvatarController.vehiclePoseHash, -1);
        SetIKTargets(null);
        Hand.SelectHoldingMode(Hand.HoldingMode.Default, 0f);
        if (vp_FPCamera != null)
        {
            vp_FPCamera.Yaw = rotation.y;
            vp_FPCamera.Pitch = 0f;
        }
    }

    public override void OnDestroy()
    {
        if (playerCamera != null)
        {
            UnityEngine.Object.Destroy(playerCamera.gameObject);
        }
        base.OnDestroy();
    }
}

// Stand-in for the game's first-person camera: mouse look (Yaw, Pitch) on foot, an orbit
// (yaw3P, pitch3P) around a ridden vehicle.
public class vp_FPCamera : MonoBehaviour
{
    public vp_FPController FPController;
    public float Yaw;
    public float Pitch;
    public float yaw3P;
    public float pitch3P;
    public float MouseSensitivity = 5f;

    private void LateUpdate()
    {
        EntityPlayerLocal p = FPController != null ? FPController.localPlayer : null;
        if (p == null)
        {
            return;
        }
        float mx = Input.GetAxis("Mouse X") * MouseSensitivity;
        float my = Input.GetAxis("Mouse Y") * MouseSensitivity;
        if (p.AttachedToEntity != null)
        {
            if (p.bFirstPersonView)
            {
                // First person in a seat: the first-person look (Yaw, Pitch), as on foot.
                Yaw += mx;
                Pitch = Mathf.Clamp(Pitch - my, -89f, 89f);
                transform.position = p.getHeadPosition();
                transform.rotation = Quaternion.Euler(Pitch, Yaw, 0f);
            }
            else
            {
                yaw3P += mx;
                pitch3P = Mathf.Clamp(pitch3P - my, -60f, 80f);
                Update3rdPerson();
            }
            return;
        }
        Yaw += mx;
        Pitch = Mathf.Clamp(Pitch - my, -89f, 89f);
        p.SetRotation(new Vector3(0f, Yaw, 0f));
        transform.position = p.getHeadPosition();
        transform.rotation = Quaternion.Euler(Pitch, Yaw, 0f);
    }

    // Places the camera behind the ridden vehicle, turned by yaw3P and pitch3P; the orbit turns
    // along with the vehicle's chase angle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update3rdPerson()
    {
        EntityPlayerLocal p = FPController != null ? FPController.localPlayer : null;
        EntityVehicle v = p != null ? p.AttachedToEntity as EntityVehicle : null;
        if (v == null)
        {
            return;
        }
        p.RefreshDrivingCameraPositions();
        yaw3P += v.TakeCameraTurn();
        Vector3 off = p.drivingCameraOffset;
        Vector3 pivot = v.position + Vector3.up * off.y;
        Quaternion q = Quaternion.Euler(pitch3P, yaw3P, 0f);
        transform.position = pivot + q * new Vector3(off.x, 0f, off.z);
        transform.rotation = q;
    }
}

// Stand-in for the game's body controller of the local player: fall speed, gravity scale.
public class vp_FPController : MonoBehaviour
{
    public EntityPlayerLocal localPlayer;
    public float PhysicsGravityModifier = 0.2f;
    public float m_FallSpeed;
    public float m_MaxHeight;

    public Transform Transform
    {
        get { return transform; }
    }

    // Falls the player onto the ground when not riding: m_FallSpeed (metres per fixed step,
    // negative going down) grows under gravity each step.
    private void FixedUpdate()
    {
        EntityPlayerLocal p = localPlayer;
        if (p == null || p.AttachedToEntity != null || p.IsDead())
        {
            m_FallSpeed = 0f;
            return;
        }
        float ground = GroundBelow(p.position);
        float y = p.position.y;
        if (y > ground + 0.001f || m_FallSpeed > 0f)
        {
            // Per fixed step of 0.02 s: speed in metres per step, gravity scaled to match.
            m_FallSpeed += Physics.gravity.y * PhysicsGravityModifier * 0.002f;
            y += m_FallSpeed;
            m_MaxHeight = Mathf.Max(m_MaxHeight, y);
            p.onGround = false;
        }
        if (y <= ground)
        {
            y = ground;
            if (!p.onGround)
            {
                p.fallDistance = Mathf.Max(0f, m_MaxHeight - ground);
            }
            m_FallSpeed = 0f;
            m_MaxHeight = ground;
            p.onGround = true;
        }
        p.SetPosition(new Vector3(p.position.x, y, p.position.z));
    }

    private float GroundBelow(Vector3 _pos)
    {
        RaycastHit hit;
        if (Physics.Raycast(_pos + Vector3.up * 0.5f, Vector3.down, out hit, 1000f, -1, QueryTriggerInteraction.Ignore))
        {
            return hit.point.y;
        }
        return float.NegativeInfinity;
    }
}

// Stand-in for the game's move controller of the local player: walks with W/A/S/D on foot and
// swaps the held item.
public class PlayerMoveController : MonoBehaviour
{
    public EntityPlayerLocal player;
    public float WalkSpeed = 4f;

    private void Update()
    {
        if (player == null || player.AttachedToEntity != null || player.IsDead())
        {
            return;
        }
        float f = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        float s = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        if (f == 0f && s == 0f)
        {
            return;
        }
        Quaternion yaw = Quaternion.Euler(0f, player.rotation.y, 0f);
        Vector3 step = yaw * new Vector3(s, 0f, f).normalized * WalkSpeed * Time.deltaTime;
        player.SetPosition(player.position + step);
    }

    public bool canSwapHeldItem()
    {
        return player != null && player.inventory != null && !player.inventory.IsHoldingItemActionRunning();
    }

    public void swapItem(int _slot)
    {
        if (player != null && player.inventory != null)
        {
            player.inventory.SetFocusedItemIdx(_slot);
        }
    }
}

// Stand-in for the game's hand of the player: how it holds the item (holstered while riding).
public class Hand
{
    public enum HoldingMode
    {
        Default,
        Passenger,
        Holstered
    }

    public HoldingMode holdingMode;

    public bool IsHolstered
    {
        get { return holdingMode != HoldingMode.Default; }
    }

    public void SelectHoldingMode(HoldingMode _mode, float _blendTime)
    {
        holdingMode = _mode;
    }
}
