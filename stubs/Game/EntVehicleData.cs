// Stand-in for the game's Vehicle (the data side of a vehicle entity: its properties from the
// vehicle config, health, fuel, parts and item value) and its parts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;

/// <summary>
/// Vehicle.LoadXml fills the static PropertyMap with one property set per &lt;vehicle&gt; element,
/// keyed by its name attribute, so it has to run before a Vehicle is built for that name. A Vehicle
/// built for a name not in the map gets an empty set and keeps its field defaults. The constructor
/// overrides those defaults from the properties, starts health and fuel at their maxima, and turns
/// each property class into a part. A class whose "class" property is "Steering" becomes a
/// VPSteering, which records its joint's rest rotation in Bind so that Turn can rotate from it.
/// SetHealth and AddFuel clamp to the range from zero to the maximum. Parts find their transforms
/// by path under the owning entity, which SetColors uses to tint and VPSteering uses to turn the
/// model.
/// </summary>
public class Vehicle
{
    // Vehicle properties by vehicle name, filled by LoadXml.
    public static readonly Dictionary<string, DynamicProperties> PropertyMap = new Dictionary<string, DynamicProperties>();

    public string vehicleName;
    public EntityVehicle entity;
    public DynamicProperties Properties;
    public ItemValue itemValue;
    public bool CanTurbo = true;
    public float CurrentMotorTorquePercent;
    public bool CurrentIsAccel;
    public bool CurrentIsBreak;
    public float CurrentSteeringPercent;
    public float SteerAngleMax = 35f;
    public float SteerRate = 120f;
    public float MotorTorque = 1500f;
    public float BrakeTorque = 4000f;
    public float TurboScale = 1.5f;
    public float VelocityMax = 15f;
    public float Mass = 1000f;
    public float AirDragVelScale = 1f;
    public float FuelPerSecond = 0.1f;
    public int StorageSlots = 24;
    public Vector3 CameraOffset = new Vector3(0f, 2f, -6f);

    private int health;
    private int maxHealth = 1000;
    private float fuel;
    private float maxFuel = 100f;
    private readonly List<VehiclePart> parts = new List<VehiclePart>();

    // Reads <vehicles><vehicle name="X"><property name="K" value="V"/>... ; a
    // <property class="part"> block holds the properties of one part.
    public static void LoadXml(string path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
        {
            XmlElement e = n as XmlElement;
            if (e == null || e.Name != "vehicle")
            {
                continue;
            }
            DynamicProperties p = new DynamicProperties();
            EntityClass.ReadProperties(e, p, path);
            PropertyMap[e.GetAttribute("name")] = p;
        }
    }

    public Vehicle(string _vehicleName, EntityVehicle _entity)
    {
        vehicleName = _vehicleName;
        entity = _entity;
        DynamicProperties p;
        Properties = PropertyMap.TryGetValue(_vehicleName, out p) ? p : new DynamicProperties();
        Properties.ParseFloat("SteerAngleMax", ref SteerAngleMax);
        Properties.ParseFloat("SteerRate", ref SteerRate);
        Properties.ParseFloat("MotorTorque", ref MotorTorque);
        Properties.ParseFloat("BrakeTorque", ref BrakeTorque);
        Properties.ParseFloat("TurboScale", ref TurboScale);
        Properties.ParseFloat("VelocityMax", ref VelocityMax);
        Properties.ParseFloat("Mass", ref Mass);
        Properties.ParseFloat("AirDragVelScale", ref AirDragVelScale);
        Properties.ParseFloat("FuelPerSecond", ref FuelPerSecond);
        Properties.ParseFloat("FuelMax", ref maxFuel);
        Properties.ParseInt("HealthMax", ref maxHealth);
        Properties.ParseInt("StorageSlots", ref StorageSlots);
        Properties.ParseBool("CanTurbo", ref CanTurbo);
        if (Properties.Contains("CameraOffset"))
        {
            CameraOffset = StringParsers.ParseVector3(Properties.GetString("CameraOffset"));
        }
        health = maxHealth;
        fuel = maxFuel;
        foreach (KeyValuePair<string, DynamicProperties> kv in Properties.Classes)
        {
            string type = kv.Value.Contains("class") ? kv.Value.GetString("class") : "";
            VehiclePart part = type == "Steering" ? new VPSteering() : new VehiclePart();
            part.SetTag(kv.Key);
            part.SetVehicle(this);
            part.SetProperties(kv.Value);
            VPSteering steering = part as VPSteering;
            if (steering != null)
            {
                steering.Bind();
            }
            parts.Add(part);
        }
    }

    public int GetHealth()
    {
        return health;
    }

    public void SetHealth(int _health)
    {
        health = Mathf.Clamp(_health, 0, maxHealth);
    }

    public int GetMaxHealth()
    {
        return maxHealth;
    }

    public float GetFuelLevel()
    {
        return fuel;
    }

    public float GetMaxFuelLevel()
    {
        return maxFuel;
    }

    public void AddFuel(float _amount)
    {
        fuel = Mathf.Clamp(fuel + _amount, 0f, maxFuel);
    }

    public void UseFuel(float _amount)
    {
        fuel = Mathf.Max(0f, fuel - _amount);
    }

    // The item whose use refuels the vehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetFuelItem()
    {
        return Properties.Contains("FuelItem") ? Properties.GetString("FuelItem") : "ammoGasCan";
    }

    public string GetHornSoundName()
    {
        return Properties.Contains("HornSound") ? Properties.GetString("HornSound") : "";
    }

    // The share of damage to the vehicle that its riders take.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlayerDamagePercent()
    {
        float f = 0.1f;
        Properties.ParseFloat("PlayerDamagePercent", ref f);
        return f;
    }

    // Hit points missing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRepairAmountNeeded()
    {
        return maxHealth - health;
    }

    // Repairs by a fixed amount plus a share of the maximum.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairParts(int _add, float _percent)
    {
        SetHealth(health + _add + (int)(maxHealth * _percent));
    }

    public List<VehiclePart> GetParts()
    {
        return parts;
    }

    public VehiclePart FindPart(string _tag)
    {
        foreach (VehiclePart p in parts)
        {
            if (p.tag == _tag)
            {
                return p;
            }
        }
        return null;
    }

    public List<IKController.Target> GetIKTargets(int _slot)
    {
        VehiclePart p = FindPart("seat" + _slot);
        return p != null ? p.ikTargets : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemValue(ItemValue _itemValue)
    {
        itemValue = _itemValue;
        SetColors();
    }

    // Tints every part's "paint" renderer with the vehicle's colour (property TintColor).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColors()
    {
        Color c = Color.white;
        if (Properties.Contains("TintColor"))
        {
            Vector3 v = StringParsers.ParseVector3(Properties.GetString("TintColor"));
            c = new Color(v.x, v.y, v.z, 1f);
        }
        foreach (VehiclePart p in parts)
        {
            Transform t = p.GetTransform("paint");
            if (t == null)
            {
                continue;
            }
            Renderer r = t.GetComponentInChildren<Renderer>(true);
            if (r != null)
            {
                r.material.color = c;
            }
        }
    }
}

// Stand-in for the game's vehicle part: a named part with properties naming transforms of the
// vehicle's model (resolved by path under the entity) and IK targets for a seat
// ("ik" = "LeftHand x,y,z rx,ry,rz; RightHand ...").
public class VehiclePart
{
    public string tag;
    public Vehicle vehicle;
    public DynamicProperties properties;
    public List<IKController.Target> ikTargets;

    public void SetTag(string _tag)
    {
        tag = _tag;
    }

    public void SetVehicle(Vehicle _v)
    {
        vehicle = _v;
    }

    public virtual void SetProperties(DynamicProperties _properties)
    {
        properties = _properties;
        if (_properties.Contains("ik"))
        {
            ikTargets = new List<IKController.Target>();
            foreach (string one in _properties.GetString("ik").Split(';'))
            {
                string[] w = one.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2)
                {
                    continue;
                }
                IKController.Target t = new IKController.Target();
                t.avatarGoal = (AvatarIKGoal)Enum.Parse(typeof(AvatarIKGoal), w[0]);
                t.position = StringParsers.ParseVector3(w[1]);
                t.rotation = w.Length > 2 ? StringParsers.ParseVector3(w[2]) : Vector3.zero;
                ikTargets.Add(t);
            }
        }
    }

    // The transform that the part's property of that name points at.
    public Transform GetTransform(string _property)
    {
        if (properties == null || !properties.Contains(_property) || vehicle == null || vehicle.entity == null)
        {
            return null;
        }
        return vehicle.entity.transform.Find(properties.GetString(_property));
    }
}

// Stand-in for the game's steering part: the steering-wheel joint and its turn axis.
public class VPSteering : VehiclePart
{
    public Transform steeringJoint;
    public Vector3 steerAngles = new Vector3(0f, 0f, 90f);

    public override void SetProperties(DynamicProperties _properties)
    {
        base.SetProperties(_properties);
        if (_properties.Contains("steerAngle"))
        {
            steerAngles = StringParsers.ParseVector3(_properties.GetString("steerAngle"));
        }
    }

    private Quaternion jointRest = Quaternion.identity;

    internal void Bind()
    {
        steeringJoint = GetTransform("steerTransform");
        if (steeringJoint != null)
        {
            jointRest = steeringJoint.localRotation;
        }
    }

    // Turns the steering wheel with the steering: its joint by steerAngles (degrees at full
    // lock) times the steering percent, from the joint's rest rotation.
    internal void Turn()
    {
        if (steeringJoint != null)
        {
            steeringJoint.localRotation = jointRest * Quaternion.Euler(steerAngles * vehicle.CurrentSteeringPercent);
        }
    }
}
