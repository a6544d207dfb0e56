// Stand-in for the game's entities: Entity (a MonoBehaviour on its own GameObject), the living
// kinds (EntityAlive, players, enemies, animals) and dropped items. Position and rotation mirror
// the GameObject's transform; attaching to a vehicle seats the entity on the vehicle's seat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass;
    public Vector3 position;
    public Vector3 rotation;
    public Vector3 motion;
    public World world;
    public bool isEntityRemote;
    public bool onGround;
    public float fallDistance;
    public Entity AttachedToEntity;
    public Transform PhysicsTransform;
    public Transform ModelTransform;
    public Transform RootTransform;
    public EModelBase emodel;
    public NavObject NavObject;
    public CharacterControllerAbstract m_characterController;

    protected bool isDead;
    private bool unloaded;
    protected Vector3 lastPosition;

    public EntityClass EntityClass
    {
        get { return EntityClass.list.ContainsKey(entityClass) ? EntityClass.list[entityClass] : null; }
    }

    public Quaternion qrotation
    {
        get { return Quaternion.Euler(rotation); }
        set { rotation = value.eulerAngles; }
    }

    public virtual void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        entityClass = _entityClass;
        RootTransform = transform;
        emodel = GetComponent<EModelBase>();
        if (emodel == null)
        {
            emodel = gameObject.AddComponent<EModelBase>();
        }
        emodel.Init(this);
        ModelTransform = emodel.GetModelTransform();
        if (GameManager.Instance != null)
        {
            world = GameManager.Instance.World;
        }
    }

    public virtual void PostInit()
    {
        lastPosition = position;
    }

    // Called once when the entity leaves the scene.
    public virtual void OnEntityUnload()
    {
    }

    // Whether the world holds this entity.
    public bool IsSpawned()
    {
        return world != null && world.GetEntity(entityId) == this;
    }

    public virtual bool IsDead()
    {
        return isDead;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    /// <summary>
    /// This stub ignores _bUpdatePhysics and never moves PhysicsTransform or a character
    /// controller, unlike the game, where the flag chooses whether physics follows the new
    /// position; only the plain transform moves, and only while not attached.
    /// </summary>
    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        if (AttachedToEntity == null)
        {
            transform.position = _pos;
        }
    }

    public virtual void SetRotation(Vector3 _rot)
    {
        rotation = _rot;
        transform.rotation = Quaternion.Euler(_rot);
    }

    public virtual Vector3 getHeadPosition()
    {
        return position + Vector3.up * 1.6f;
    }

    public virtual Vector3 getChestPosition()
    {
        return position + Vector3.up * 1.2f;
    }

    public float GetDistanceSq(Entity _other)
    {
        return (position - _other.position).sqrMagnitude;
    }

    public virtual bool IsInWater()
    {
        return false;
    }

    // Enemies skip targets for which this answers true.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsIgnoredByAI()
    {
        return isDead;
    }

    public virtual bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        return 0;
    }

    // The entity this one rides, attached in the given seat; it takes the seat's place.
    public virtual void StartAttachToEntity(Entity _other, int slot = -1)
    {
        EntityVehicle v = _other as EntityVehicle;
        if (v == null)
        {
            return;
        }
        if (AttachedToEntity != null)
        {
            Detach();
        }
        int s = v.AttachEntityToSelf(this, slot);
        if (s < 0)
        {
            return;
        }
        AttachedToEntity = v;
        Transform seat = v.GetSeatTransform(s);
        transform.SetParent(seat, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        position = transform.position;
        onGround = false;
        OnAttached(v, s);
    }

    protected virtual void OnAttached(EntityVehicle _vehicle, int _slot)
    {
    }

    public void SendDetach()
    {
        Detach();
    }

    // Leaves the seat and stands at the first free exit point of the seat.
    public virtual void Detach()
    {
        EntityVehicle v = AttachedToEntity as EntityVehicle;
        if (v == null)
        {
            AttachedToEntity = null;
            return;
        }
        int slot = v.FindAttachSlot(this);
        List<AttachedToEntitySlotExit> exits = slot >= 0 ? v.GetExitPositions(slot) : new List<AttachedToEntitySlotExit>();
        // The exit is looked for while still seated.
        AttachedToEntitySlotExit exit = FindValidExitPosition(exits);
        if (exit.position == Vector3.zero)
        {
            exit.position = v.position + Vector3.up * 2f;
            exit.rotation = new Vector3(0f, v.rotation.y, 0f);
        }
        v.DetachEntity(this);
        AttachedToEntity = null;
        transform.SetParent(null, true);
        transform.position = exit.position;
        transform.rotation = Quaternion.Euler(0f, exit.rotation.y, 0f);
        position = exit.position;
        rotation = new Vector3(0f, exit.rotation.y, 0f);
        OnDetached(v);
    }

    protected virtual void OnDetached(EntityVehicle _vehicle)
    {
    }

    // The first candidate where a standing body fits (nothing solid overlaps it); a zero position
    // when none does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AttachedToEntitySlotExit FindValidExitPosition(List<AttachedToEntitySlotExit> candidatePositions)
    {
        float radius = m_characterController != null ? m_characterController.GetRadius() : 0.3f;
        float height = m_characterController != null ? m_characterController.GetHeight() : 1.8f;
        foreach (AttachedToEntitySlotExit c in candidatePositions)
        {
            Vector3 bottom = c.position + Vector3.up * (radius + 0.05f);
            Vector3 top = c.position + Vector3.up * (height - radius);
            bool blocked = false;
            foreach (Collider col in Physics.OverlapCapsule(bottom, top, radius, -1, QueryTriggerInteraction.Ignore))
            {
                if (col != null && !col.isTrigger && !col.transform.IsChildOf(transform))
                {
                    blocked = true;
                    break;
                }
            }
            if (!blocked)
            {
                return c;
            }
        }
        return new AttachedToEntitySlotExit();
    }

    public virtual void Update()
    {
        if (AttachedToEntity != null || PhysicsTransform == null)
        {
            position = transform.position;
        }
        motion = position - lastPosition;
        lastPosition = position;
    }

    public virtual void OnDestroy()
    {
        if (!unloaded)
        {
            unloaded = true;
            OnEntityUnload();
        }
        if (AttachedToEntity != null)
        {
            EntityVehicle v = AttachedToEntity as EntityVehicle;
            if (v != null)
            {
                v.DetachEntity(this);
            }
            AttachedToEntity = null;
        }
    }
}

// Stand-in for the game's character controller of an entity (read by radius and height).
public class CharacterControllerAbstract
{
    private readonly float radius;
    private readonly float height;

    public CharacterControllerAbstract(float _radius, float _height)
    {
        radius = _radius;
        height = _height;
    }

    public float GetRadius()
    {
        return radius;
    }

    public float GetHeight()
    {
        return height;
    }
}

public class EntityAlive : Entity
{
    public Bag bag = new Bag();
    public Inventory inventory;
    public Buffs Buffs;
    public MovementInput movementInput = new MovementInput();
    public string EntityName = "";
    public bool IsSleeping;

    protected int health = 100;
    protected int maxHealth = 100;
    protected EntityAlive attackTarget;
    protected EntityAlive revengeTarget;

    public virtual int Health
    {
        get { return health; }
        set { health = Mathf.Clamp(value, 0, GetMaxHealth()); }
    }

    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        Buffs = new Buffs(this);
        inventory = new Inventory(this);
        EntityClass ec = EntityClass;
        if (ec != null)
        {
            EntityName = ec.entityClassName;
            int mh = maxHealth;
            ec.Properties.ParseInt("MaxHealth", ref mh);
            maxHealth = mh;
            health = mh;
        }
        m_characterController = new CharacterControllerAbstract(0.3f, 1.8f);
    }

    public virtual int GetMaxHealth()
    {
        return maxHealth;
    }

    public EntityAlive GetAttackTarget()
    {
        return attackTarget;
    }

    /// <summary>
    /// This stub ignores _attackTargetTime, unlike the game, where it sets how long the target is
    /// kept; here the target stays until it is replaced or EntityEnemy.Update drops it.
    /// </summary>
    public void SetAttackTarget(EntityAlive _attackTarget, int _attackTargetTime)
    {
        attackTarget = _attackTarget;
    }

    public void SetRevengeTarget(EntityAlive _other)
    {
        revengeTarget = _other;
    }

    public virtual float GetBlockDamageScale(bool _isTerrain)
    {
        return 1f;
    }

    public virtual bool IsReloading()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (isDead || _strength <= 0)
        {
            return 0;
        }
        int before = Health;
        Health = before - _strength;
        EntityAlive by = world != null && _damageSource != null ? world.GetEntity(_damageSource.getEntityId()) as EntityAlive : null;
        if (by != null && by != this)
        {
            SetRevengeTarget(by);
        }
        if (Health <= 0)
        {
            Kill(_damageSource);
        }
        return before - Health;
    }

    public virtual void Kill(DamageSource _damageSource)
    {
        isDead = true;
        health = 0;
        if (AttachedToEntity != null)
        {
            Detach();
        }
    }
}

public class EntityPlayer : EntityAlive
{
    public string PlayerDisplayName = "";
}

public class EntityEnemy : EntityAlive
{
    public float SightRange = 40f;
    public float MoveSpeed = 2f;
    private float nextLook;

    // Plain AI: picks the nearest player it may see (looking once a second while it has no
    // target, as the game's AI tasks run on a timer) and walks toward it on the ground.
    public override void Update()
    {
        base.Update();
        if (isDead || IsSleeping || world == null)
        {
            return;
        }
        if (attackTarget != null && (attackTarget.IsDead() || attackTarget.IsIgnoredByAI()))
        {
            attackTarget = null;
        }
        if (attackTarget == null && Time.time >= nextLook)
        {
            nextLook = Time.time + 1f;
            float best = SightRange * SightRange;
            foreach (EntityPlayer p in world.Players.list)
            {
                if (p == null || p.IsDead() || p.IsIgnoredByAI())
                {
                    continue;
                }
                float d = (p.position - position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    attackTarget = p;
                }
            }
        }
        if (attackTarget != null)
        {
            Vector3 to = attackTarget.position - position;
            to.y = 0f;
            if (to.sqrMagnitude > 1f)
            {
                Vector3 step = to.normalized * MoveSpeed * Time.deltaTime;
                SetPosition(position + step);
                SetRotation(new Vector3(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f));
            }
        }
    }
}

public class EntityZombie : EntityEnemy
{
}

public class EntityAnimal : EntityAlive
{
}

public class EntityItem : Entity
{
    public ItemStack itemStack;
}

// Stand-in for the game's movement input of a driven entity (filled from the keys each frame).
public class MovementInput
{
    public float moveForward;
    public float moveStrafe;
    public bool jump;
    public bool down;
    public bool running;

    public void Clear()
    {
        moveForward = 0f;
        moveStrafe = 0f;
        jump = false;
        down = false;
        running = false;
    }
}

// Stand-in for the game's exit point of a seat.
public struct AttachedToEntitySlotExit
{
    public Vector3 position;
    public Vector3 rotation;
}

// Stand-in for the game's seat description of a vehicle: where it is and where one gets out.
public class AttachedToEntitySlotInfo
{
    public Transform enterParentTransform;
    public Vector3 enterPosition;
    public Vector3 enterRotation;
    public List<AttachedToEntitySlotExit> exits = new List<AttachedToEntitySlotExit>();
}
