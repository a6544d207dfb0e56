// Stand-in for the game's vehicle entities: EntityVehicle (seats, wheels, the Rigidbody that
// physics moves, damage, the chase camera angle), EntityDriveable and its kinds, and the
// collision forwarder on the vehicle's physics body. The physics step runs from FixedUpdate:
// PhysicsFixedUpdate -> CheckForOutOfWorld, PhysicsInputMove, UpdateWheelsSteering,
// SetWheelsForces, then the collected collisions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EntityVehicle : EntityAlive
{
    // Stand-in for the game's wheel record of a vehicle.
    public class Wheel
    {
        public WheelCollider wheelC;
        public bool isGrounded;
        public bool isSteering;
        public float motorTorqueScale = 1f;
        public float brakeTorqueScale = 1f;
    }

    public static bool isTurnTowardsLook = true;

    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Wheel[] wheels = new Wheel[0];
    public float wheelDir;
    public bool hasDriver;
    public float velocityMax = 15f;
    // Physics on. With it off the vehicle is at rest (parked, or tied down as cargo): its body is
    // kinematic, held where it is, until RBActive is on again.
    public bool RBActive = true;
    public float RBNoDriverSleepTime;
    public float RBNoDriverGndTime;
    public Vector3 lastRBVel;
    public List<WorldRayHitInfo> collisionHits = new List<WorldRayHitInfo>();
    public List<ContactPoint> contactPoints = new List<ContactPoint>();
    public float collisionBlockDamage;
    public float cameraAngle;
    public float cameraAngleTarget;
    public bool IsEngineRunning;
    public Entity[] attachedEntities = new Entity[1];

    protected readonly List<AttachedToEntitySlotInfo> slots = new List<AttachedToEntitySlotInfo>();
    protected float motorTorque;
    protected float brakeTorque;
    private float lastCameraAngle;

    public Entity AttachedMainEntity
    {
        get { return attachedEntities.Length > 0 ? attachedEntities[0] : null; }
    }

    public bool HasDriver
    {
        get { return hasDriver; }
    }

    public override int Health
    {
        get { return vehicle != null ? vehicle.GetHealth() : health; }
        set
        {
            if (vehicle != null)
            {
                vehicle.SetHealth(value);
            }
            else
            {
                health = value;
            }
        }
    }

    public override int GetMaxHealth()
    {
        return vehicle != null ? vehicle.GetMaxHealth() : maxHealth;
    }

    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        EntityClass ec = EntityClass;
        string vname = ec != null ? ec.entityClassName : "";
        if (ec != null && ec.Properties.Contains("VehicleName"))
        {
            vname = ec.Properties.GetString("VehicleName");
        }
        vehicle = new Vehicle(vname, this);
        velocityMax = vehicle.VelocityMax;
        bag = new Bag();
        bag.SetSlotCount(vehicle.StorageSlots);

        // The physics body: a "Physics" child of the model when there is one (it is then moved
        // by physics on its own and the entity follows it), else the entity itself.
        Transform phys = transform.Find("Physics");
        if (phys != null)
        {
            phys.SetParent(null, true);
            phys.gameObject.name = "Physics_" + gameObject.name;
            PhysicsTransform = phys;
        }
        else
        {
            PhysicsTransform = transform;
        }
        vehicleRB = PhysicsTransform.GetComponent<Rigidbody>();
        if (vehicleRB == null)
        {
            vehicleRB = PhysicsTransform.gameObject.AddComponent<Rigidbody>();
        }
        vehicleRB.mass = vehicle.Mass;
        ColliderHitCallForward fwd = PhysicsTransform.gameObject.GetComponent<ColliderHitCallForward>();
        if (fwd == null)
        {
            fwd = PhysicsTransform.gameObject.AddComponent<ColliderHitCallForward>();
        }
        fwd.Entity = this;

        // Wheels: every wheel collider of the body; the front half steers.
        WheelCollider[] wcs = PhysicsTransform.GetComponentsInChildren<WheelCollider>(true);
        wheels = new Wheel[wcs.Length];
        float midZ = 0f;
        foreach (WheelCollider wc in wcs)
        {
            midZ += PhysicsTransform.InverseTransformPoint(wc.transform.position).z / wcs.Length;
        }
        for (int i = 0; i < wcs.Length; i++)
        {
            wheels[i] = new Wheel();
            wheels[i].wheelC = wcs[i];
            wheels[i].isSteering = PhysicsTransform.InverseTransformPoint(wcs[i].transform.position).z > midZ + 0.01f;
        }

        // Seats: transforms Seat0, Seat1 ... of the model; one seat above the middle otherwise.
        slots.Clear();
        for (int i = 0; ; i++)
        {
            Transform s = FindDeep(transform, "Seat" + i);
            if (s == null)
            {
                break;
            }
            slots.Add(MakeSlot(s));
        }
        if (slots.Count == 0)
        {
            GameObject s = new GameObject("Seat0");
            s.transform.SetParent(transform, false);
            s.transform.localPosition = new Vector3(0f, 1f, 0f);
            slots.Add(MakeSlot(s.transform));
        }
        attachedEntities = new Entity[slots.Count];
        vehicle.SetItemValue(ItemClass.GetItem(vehicle.Properties.Contains("ItemName") ? vehicle.Properties.GetString("ItemName") : vehicle.vehicleName));
    }

    public override void PostInit()
    {
        base.PostInit();
        position = transform.position;
        rotation = transform.rotation.eulerAngles;
        cameraAngle = rotation.y;
        cameraAngleTarget = rotation.y;
        lastCameraAngle = cameraAngle;
    }

    private AttachedToEntitySlotInfo MakeSlot(Transform seat)
    {
        AttachedToEntitySlotInfo info = new AttachedToEntitySlotInfo();
        info.enterParentTransform = seat;
        info.enterPosition = seat.localPosition;
        info.enterRotation = seat.localRotation.eulerAngles;
        Vector3 local = transform.InverseTransformPoint(seat.position);
        float side = local.x >= 0f ? 1f : -1f;
        // Exits at ground level beside the seat, then the other side, then behind the vehicle; or
        // those that the seat part's "exit" property names (points in the vehicle's space, ';'
        // between them).
        Vector3[] offs = new Vector3[] { new Vector3(side * 2f, 0f, local.z), new Vector3(-side * 2f, 0f, local.z), new Vector3(local.x, 0f, -4f) };
        VehiclePart part = vehicle.FindPart("seat" + slots.Count);
        if (part != null && part.properties.Contains("exit"))
        {
            offs = Array.ConvertAll(part.properties.GetString("exit").Split(';'), x => StringParsers.ParseVector3(x.Trim()));
        }
        foreach (Vector3 o in offs)
        {
            AttachedToEntitySlotExit ex = new AttachedToEntitySlotExit();
            ex.position = o;
            ex.rotation = Vector3.zero;
            info.exits.Add(ex);
        }
        return info;
    }

    private static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name)
        {
            return t;
        }
        for (int i = 0; i < t.childCount; i++)
        {
            Transform r = FindDeep(t.GetChild(i), name);
            if (r != null)
            {
                return r;
            }
        }
        return null;
    }

    public Vehicle GetVehicle()
    {
        return vehicle;
    }

    public override void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        transform.position = _pos;
        if (_bUpdatePhysics && PhysicsTransform != null && PhysicsTransform != transform)
        {
            PhysicsTransform.position = _pos;
        }
    }

    public override void SetRotation(Vector3 _rot)
    {
        rotation = _rot;
        transform.rotation = Quaternion.Euler(_rot);
        if (PhysicsTransform != null && PhysicsTransform != transform)
        {
            PhysicsTransform.rotation = Quaternion.Euler(_rot);
        }
    }

    public void SetBagModified()
    {
        bag.onBackpackChanged();
    }

    /// <summary>
    /// Every user counts as the owner in this stub, since the argument is ignored and the result is
    /// always true; the game's vehicle compares the given user with the vehicle's recorded owner.
    /// </summary>
    public bool IsOwner(PlatformUserIdentifierAbs _userIdentifier)
    {
        return true;
    }

    public bool LocalPlayerIsOwner()
    {
        // The local player always counts as the owner in this stub; the game's vehicle checks the
        // local player against the vehicle's recorded owner.
        return true;
    }

    // ----- seats -----

    public int GetAttachMaxCount()
    {
        return slots.Count;
    }

    public Entity GetAttached(int _slot)
    {
        return _slot >= 0 && _slot < attachedEntities.Length ? attachedEntities[_slot] : null;
    }

    public Entity GetFirstAttached()
    {
        foreach (Entity e in attachedEntities)
        {
            if (e != null)
            {
                return e;
            }
        }
        return null;
    }

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        foreach (Entity e in attachedEntities)
        {
            EntityPlayerLocal p = e as EntityPlayerLocal;
            if (p != null)
            {
                return p;
            }
        }
        return null;
    }

    public int FindAttachSlot(Entity _entity)
    {
        for (int i = 0; i < attachedEntities.Length; i++)
        {
            if (attachedEntities[i] != null && attachedEntities[i] == _entity)
            {
                return i;
            }
        }
        return -1;
    }

    public Transform GetSeatTransform(int _slot)
    {
        return slots[_slot].enterParentTransform;
    }

    // The candidate exit points of a seat, in world space.
    public List<AttachedToEntitySlotExit> GetExitPositions(int _slot)
    {
        List<AttachedToEntitySlotExit> list = new List<AttachedToEntitySlotExit>();
        foreach (AttachedToEntitySlotExit e in slots[_slot].exits)
        {
            AttachedToEntitySlotExit w = new AttachedToEntitySlotExit();
            w.position = transform.TransformPoint(e.position);
            w.position.y = position.y;
            w.rotation = new Vector3(0f, rotation.y, 0f);
            list.Add(w);
        }
        return list;
    }

    // Seats the entity in the asked slot, or the first free one for -1; returns the slot or -1.
    public virtual int AttachEntityToSelf(Entity _entity, int _slot)
    {
        if (_slot < 0)
        {
            for (int i = 0; i < attachedEntities.Length; i++)
            {
                if (attachedEntities[i] == null)
                {
                    _slot = i;
                    break;
                }
            }
        }
        if (_slot < 0 || _slot >= attachedEntities.Length || attachedEntities[_slot] != null)
        {
            return -1;
        }
        attachedEntities[_slot] = _entity;
        if (_slot == 0)
        {
            hasDriver = true;
            RBActive = true;
            vehicleRB.isKinematic = false;
            IsEngineRunning = vehicle.GetFuelLevel() > 0f || vehicle.GetMaxFuelLevel() <= 0f;
            cameraAngle = rotation.y;
            cameraAngleTarget = rotation.y;
            lastCameraAngle = cameraAngle;
        }
        return _slot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetachEntity(Entity _entity)
    {
        int slot = FindAttachSlot(_entity);
        if (slot < 0)
        {
            return;
        }
        attachedEntities[slot] = null;
        if (slot == 0)
        {
            hasDriver = false;
            IsEngineRunning = false;
            movementInput.Clear();
        }
    }

    // ----- frame -----

    public override void Update()
    {
        if (PhysicsTransform != null && PhysicsTransform != transform && !RBActive)
        {
            // At rest: the kinematic body is placed where the entity is.
            transform.rotation = Quaternion.Euler(rotation);
            PhysicsTransform.SetPositionAndRotation(transform.position, transform.rotation);
        }
        else if (PhysicsTransform != null && PhysicsTransform != transform)
        {
            transform.position = PhysicsTransform.position;
            transform.rotation = PhysicsTransform.rotation;
        }
        position = transform.position;
        rotation = transform.rotation.eulerAngles;
        base.Update();
        if (vehicle != null)
        {
            foreach (VehiclePart part in vehicle.GetParts())
            {
                VPSteering steering = part as VPSteering;
                if (steering != null)
                {
                    steering.Turn();
                }
            }
        }
        EntityPlayerLocal lp = GetAttachedPlayerLocal();
        if (lp != null && FindAttachSlot(lp) == 0)
        {
            movementInput.moveForward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            movementInput.moveStrafe = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            movementInput.jump = Input.GetKey(KeyCode.Space);
            movementInput.down = Input.GetKey(KeyCode.LeftControl);
            movementInput.running = Input.GetKey(KeyCode.LeftShift);
            if (Input.GetKeyDown(KeyCode.X))
            {
                string horn = vehicle.GetHornSoundName();
                if (!string.IsNullOrEmpty(horn))
                {
                    Audio.Manager.BroadcastPlay(this, horn);
                }
            }
        }
        if (vehicle != null && IsEngineRunning && hasDriver && vehicle.GetMaxFuelLevel() > 0f)
        {
            vehicle.UseFuel(Mathf.Abs(movementInput.moveForward) * vehicle.FuelPerSecond * Time.deltaTime);
            if (vehicle.GetFuelLevel() <= 0f)
            {
                IsEngineRunning = false;
            }
        }
    }

    private void FixedUpdate()
    {
        PhysicsFixedUpdate();
    }

    // One physics step of the vehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsFixedUpdate()
    {
        if (vehicleRB == null || isEntityRemote || IsDead())
        {
            return;
        }
        vehicleRB.isKinematic = !RBActive;
        if (!RBActive)
        {
            return;
        }
        CheckForOutOfWorld();
        // Runs with or without a driver (an aircraft's autopilot flies it with nobody aboard).
        PhysicsInputMove();
        if (hasDriver)
        {
            RBNoDriverSleepTime = 0f;
        }
        else
        {
            RBNoDriverSleepTime += Time.fixedDeltaTime;
            if (GetWheelsOnGround() > 0)
            {
                RBNoDriverGndTime += Time.fixedDeltaTime;
            }
            // A vehicle nobody drives is slowed: a base drag on the horizontal velocity and the
            // vehicle's air drag on the vertical.
            Vector3 nv = vehicleRB.velocity;
            vehicleRB.velocity = new Vector3(nv.x * 0.98f, nv.y * vehicle.AirDragVelScale, nv.z * 0.98f);
        }
        UpdateWheelsSteering();
        float torque = IsEngineRunning ? motorTorque : 0f;
        SetWheelsForces(torque, vehicle.MotorTorque, brakeTorque, 1f);
        if (collisionHits.Count > 0 || collisionBlockDamage > 0f)
        {
            ApplyCollisions();
        }
        Vector3 v = vehicleRB.velocity;
        if (v.magnitude > velocityMax)
        {
            vehicleRB.velocity = v.normalized * velocityMax;
        }
        lastRBVel = vehicleRB.velocity;
        for (int i = 0; i < wheels.Length; i++)
        {
            wheels[i].isGrounded = wheels[i].wheelC != null && wheels[i].wheelC.enabled && wheels[i].wheelC.isGrounded;
        }
    }

    // Holds the vehicle still while it is outside the world or over a chunk that is not there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForOutOfWorld()
    {
        if (world == null)
        {
            return;
        }
        Vector3 pos = position;
        Vector3 adjusted = pos;
        bool outside = world.AdjustBoundsForPlayers(ref adjusted, 0.2f);
        Chunk chunk = world.GetChunkFromWorldPos(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y), Mathf.FloorToInt(pos.z)) as Chunk;
        if (outside)
        {
            SetPosition(adjusted);
        }
        if (outside || chunk == null || !chunk.IsCollisionMeshGenerated || !chunk.IsDisplayed)
        {
            vehicleRB.velocity = Vector3.zero;
            vehicleRB.angularVelocity = Vector3.zero;
        }
    }

    // Turns the driver's input into steering, motor and brake for this step.
    public virtual void PhysicsInputMove()
    {
        if (!hasDriver)
        {
            // Nobody aboard: no motor, the brake on, the wheels coming straight.
            motorTorque = 0f;
            brakeTorque = vehicle.BrakeTorque;
            wheelDir = Mathf.MoveTowards(wheelDir, 0f, vehicle.SteerRate * Time.fixedDeltaTime);
            return;
        }
        float fwd = movementInput.moveForward;
        float speedAlong = Vector3.Dot(vehicleRB.velocity, PhysicsTransform.forward);
        float steerTarget = movementInput.moveStrafe * vehicle.SteerAngleMax;
        wheelDir = Mathf.MoveTowards(wheelDir, steerTarget, vehicle.SteerRate * Time.fixedDeltaTime);
        vehicle.CurrentSteeringPercent = vehicle.SteerAngleMax > 0f ? wheelDir / vehicle.SteerAngleMax : 0f;
        bool braking = movementInput.jump || (fwd > 0.1f && speedAlong < -0.5f) || (fwd < -0.1f && speedAlong > 0.5f);
        float turbo = movementInput.running && vehicle.CanTurbo ? vehicle.TurboScale : 1f;
        motorTorque = braking ? 0f : fwd * vehicle.MotorTorque * turbo;
        brakeTorque = braking ? vehicle.BrakeTorque : 0f;
        vehicle.CurrentMotorTorquePercent = Mathf.Abs(fwd) * turbo;
        vehicle.CurrentIsAccel = fwd > 0.1f;
        vehicle.CurrentIsBreak = braking;
        if (speedAlong > velocityMax && fwd > 0f)
        {
            motorTorque = 0f;
        }
    }

    public virtual void UpdateWheelsSteering()
    {
        for (int i = 0; i < wheels.Length; i++)
        {
            if (wheels[i].wheelC != null)
            {
                wheels[i].wheelC.steerAngle = wheels[i].isSteering ? wheelDir : 0f;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetWheelsForces(float motorTorque, float motorTorqueBase, float brakeTorque, float _frictionPercent)
    {
        for (int i = 0; i < wheels.Length; i++)
        {
            WheelCollider wc = wheels[i].wheelC;
            if (wc == null)
            {
                continue;
            }
            wc.motorTorque = motorTorque * wheels[i].motorTorqueScale;
            wc.brakeTorque = brakeTorque * wheels[i].brakeTorqueScale;
            WheelFrictionCurve f = wc.forwardFriction;
            f.stiffness = _frictionPercent;
            wc.forwardFriction = f;
            WheelFrictionCurve s = wc.sidewaysFriction;
            s.stiffness = _frictionPercent;
            wc.sidewaysFriction = s;
        }
    }

    public int GetWheelsOnGround()
    {
        int n = 0;
        for (int i = 0; i < wheels.Length; i++)
        {
            if (wheels[i].wheelC != null && wheels[i].wheelC.enabled && wheels[i].wheelC.isGrounded)
            {
                n++;
            }
        }
        return n;
    }

    public Vector3 GetVelocityPerSecond()
    {
        return vehicleRB != null ? vehicleRB.velocity : Vector3.zero;
    }

    // ----- collisions and damage -----

    public Entity FindEntity(Transform _t)
    {
        for (Transform t = _t; t != null; t = t.parent)
        {
            Entity e = t.GetComponent<Entity>();
            if (e != null)
            {
                return e;
            }
            ColliderHitCallForward f = t.GetComponent<ColliderHitCallForward>();
            if (f != null && f.Entity != null)
            {
                return f.Entity;
            }
        }
        return null;
    }

    // A collision of the vehicle's body (forwarded from the physics object): entities hit take
    // damage at once; blocks touched are collected with the impact damage for the physics step,
    // which gives each of them that damage and the vehicle a tenth of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionForward(Collision collision, bool isStay)
    {
        if (isEntityRemote || vehicleRB == null || collision == null)
        {
            return;
        }
        Vector3 vel = lastRBVel;
        float spd = vel.magnitude;
        float dmg = Mathf.Max(0f, spd - 1.5f) * vehicleRB.mass * 0.058333334f * (isStay ? 0.2f : 1f);
        Entity other = collision.collider != null ? FindEntity(collision.collider.transform) : null;
        if (other != null && other != this)
        {
            if (!isStay && dmg >= 1f && other.IsSpawned())
            {
                other.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Crushing, entityId), (int)(dmg * 0.1f), false, 1f);
            }
            return;
        }
        if (world == null)
        {
            return;
        }
        int n = collision.contactCount;
        for (int i = 0; i < n; i++)
        {
            ContactPoint cp = collision.GetContact(i);
            if (cp.normal.y > 0.6f)
            {
                continue;
            }
            Vector3i bp = World.worldToBlockPos(cp.point - cp.normal * 0.1f);
            BlockValue bv = world.GetBlock(bp);
            if (bv.isair)
            {
                continue;
            }
            WorldRayHitInfo hi = new WorldRayHitInfo();
            hi.hit.pos = cp.point;
            hi.hit.blockPos = bp;
            hi.hit.blockValue = bv;
            collisionHits.Add(hi);
            contactPoints.Add(cp);
        }
        if (collisionHits.Count > 0)
        {
            collisionBlockDamage = Mathf.Max(collisionBlockDamage, dmg);
        }
    }

    private void ApplyCollisions()
    {
        float dmg = collisionBlockDamage;
        if (dmg >= 1f && collisionHits.Count > 0)
        {
            ApplyDamage((int)(dmg * 0.1f));
            HashSet<Vector3i> done = new HashSet<Vector3i>();
            foreach (WorldRayHitInfo hi in collisionHits)
            {
                Vector3i p = hi.hit.blockPos;
                BlockValue bv = world.GetBlock(p);
                if (bv.ischild)
                {
                    p = bv.Block.multiBlockPos.GetParentPos(p, bv);
                    bv = world.GetBlock(p);
                }
                if (bv.isair || bv.Block == null || !done.Add(p))
                {
                    continue;
                }
                bv.damage += (int)dmg;
                world.SetBlockRPC(p, bv.damage >= bv.Block.MaxDamage ? BlockValue.Air : bv);
            }
        }
        collisionHits.Clear();
        contactPoints.Clear();
        collisionBlockDamage = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(int damage)
    {
        if (damage <= 0 || vehicle == null)
        {
            return;
        }
        vehicle.SetHealth(vehicle.GetHealth() - damage);
        if (vehicle.GetHealth() <= 0)
        {
            isDead = true;
            IsEngineRunning = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        int before = Health;
        ApplyDamage(_strength);
        return before - Health;
    }

    public override bool IsDead()
    {
        return isDead || (vehicle != null && vehicle.GetHealth() <= 0);
    }

    // ----- camera -----

    public void CameraInit()
    {
        cameraAngle = rotation.y;
        cameraAngleTarget = rotation.y;
        lastCameraAngle = cameraAngle;
    }

    // Turns the chase angle toward the vehicle's heading and gives the camera's pivot offset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraOffset(float deltaTime)
    {
        cameraAngleTarget = rotation.y;
        if (!isTurnTowardsLook)
        {
            cameraAngle = Mathf.MoveTowardsAngle(cameraAngle, cameraAngleTarget, 180f * deltaTime);
        }
        else
        {
            cameraAngle = cameraAngleTarget;
        }
        return vehicle != null ? vehicle.CameraOffset : new Vector3(0f, 2f, -6f);
    }

    // How far the chase angle moved since the last call (the camera turns with it).
    public float TakeCameraTurn()
    {
        float d = Mathf.DeltaAngle(lastCameraAngle, cameraAngle);
        lastCameraAngle = cameraAngle;
        return d;
    }

    // Whether the local player is near enough to keep this vehicle's windows open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUIInteraction()
    {
        EntityPlayerLocal lp = world != null ? world.GetPrimaryPlayer() : null;
        if (lp == null)
        {
            return false;
        }
        float r = Constants.cPlayerInteractDistance;
        return GetDistanceSq(lp) <= r * r;
    }

    public override void OnDestroy()
    {
        for (int i = 0; i < attachedEntities.Length; i++)
        {
            if (attachedEntities[i] != null)
            {
                attachedEntities[i].Detach();
            }
        }
        if (PhysicsTransform != null && PhysicsTransform != transform)
        {
            UnityEngine.Object.Destroy(PhysicsTransform.gameObject);
        }
        base.OnDestroy();
    }
}

public class EntityDriveable : EntityVehicle
{
}

public class EntityVJeep : EntityDriveable
{
}

public class EntityMotorcycle : EntityDriveable
{
}

// Stand-in for the game's collision forwarder on a vehicle's physics body.
public class ColliderHitCallForward : MonoBehaviour
{
    public Entity Entity;

    private void OnCollisionEnter(Collision collision)
    {
        EntityVehicle v = Entity as EntityVehicle;
        if (v != null)
        {
            v.OnCollisionForward(collision, false);
        }
    }

    private void OnCollisionStay(Collision collision)
    {
        EntityVehicle v = Entity as EntityVehicle;
        if (v != null)
        {
            v.OnCollisionForward(collision, true);
        }
    }
}
