// Stand-in for the game's entity classes (read from each mod's Config/entityclasses.xml), the
// factory that builds an entity of a class on its own GameObject, the entity's model
// (EModelBase), the avatar and IK controllers on the model, and the save record of an entity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityEngine;

public class EntityClass
{
    // Entity classes by id (the hash of the name, as FromString gives it).
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public string entityClassName;
    public DynamicProperties Properties = new DynamicProperties();
    public Type classname;

    // Reads <entity_classes><entity_class name="X"><property name="K" value="V"/>...; the
    // "Class" property names the component type ("EntityMzPlane, BriteNor"), "extends" copies
    // another class's properties first.
    public static void LoadXml(string path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
        {
            XmlElement e = n as XmlElement;
            if (e == null || e.Name != "entity_class")
            {
                continue;
            }
            EntityClass ec = new EntityClass();
            ec.entityClassName = e.GetAttribute("name");
            string parent = e.GetAttribute("extends");
            if (!string.IsNullOrEmpty(parent) && list.ContainsKey(FromString(parent)))
            {
                foreach (KeyValuePair<string, string> kv in list[FromString(parent)].Properties.Values)
                {
                    ec.Properties.Values[kv.Key] = kv.Value;
                }
            }
            ReadProperties(e, ec.Properties, path);
            if (ec.Properties.Contains("Class"))
            {
                ec.classname = ResolveType(ec.Properties.GetString("Class"));
            }
            list[FromString(ec.entityClassName)] = ec;
        }
    }

    // Registers a class of that name and component type (the host's own classes, such as the
    // local player); returns its id.
    public static int Add(string _name, Type _type)
    {
        EntityClass ec = new EntityClass();
        ec.entityClassName = _name;
        ec.classname = _type;
        int id = FromString(_name);
        list[id] = ec;
        return id;
    }

    // Fills the properties from <property name value> children; <property class="X"> blocks
    // become sub-properties. "#@modfolder:" in a value becomes "#@modfolder(<mod>):" for the
    // mod whose Config folder holds the file.
    internal static void ReadProperties(XmlElement _element, DynamicProperties _props, string _path)
    {
        string configDir = Path.GetDirectoryName(Path.GetFullPath(_path));
        string modName = Path.GetFileName(Path.GetDirectoryName(configDir));
        foreach (XmlNode n in _element.ChildNodes)
        {
            XmlElement p = n as XmlElement;
            if (p == null || p.Name != "property")
            {
                continue;
            }
            if (p.HasAttribute("class"))
            {
                DynamicProperties sub = new DynamicProperties();
                ReadProperties(p, sub, _path);
                _props.Classes[p.GetAttribute("class")] = sub;
                continue;
            }
            string v = p.GetAttribute("value").Replace("#@modfolder:", "#@modfolder(" + modName + "):");
            _props.Values[p.GetAttribute("name")] = v;
        }
    }

    private static Type ResolveType(string _name)
    {
        string typeName = _name.Split(',')[0].Trim();
        Type t = Type.GetType(_name.Trim(), false);
        if (t != null)
        {
            return t;
        }
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            t = a.GetType(typeName, false);
            if (t == null)
            {
                foreach (Type c in SafeTypes(a))
                {
                    if (c.Name == typeName)
                    {
                        t = c;
                        break;
                    }
                }
            }
            if (t != null && typeof(Entity).IsAssignableFrom(t))
            {
                return t;
            }
        }
        return null;
    }

    private static Type[] SafeTypes(Assembly _a)
    {
        try
        {
            return _a.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            List<Type> ok = new List<Type>();
            foreach (Type t in e.Types)
            {
                if (t != null)
                {
                    ok.Add(t);
                }
            }
            return ok.ToArray();
        }
    }

    // The id of a class name (a stable hash of the name).
    public static int FromString(string _name)
    {
        int h = 5381;
        foreach (char c in _name)
        {
            h = unchecked(h * 33 + c);
        }
        return h;
    }
}

// Stand-in for the game's save record of an entity.
public class EntityCreationData
{
    public int id = -1;
    public int entityClass;
    public Vector3 pos;
    public Vector3 rot;

    public EntityCreationData()
    {
    }

    public EntityCreationData(Entity _e)
    {
        id = _e.entityId;
        entityClass = _e.entityClass;
        pos = _e.position;
        rot = _e.rotation;
    }
}

// Stand-in for the game's asset holders passed to Entity.Init.
public class EntityInstanceAssets
{
}

public class EModelInstanceAssets
{
}

// Stand-in for the game's entity factory.
public static class EntityFactory
{
    private static int nextEntityId = 171;

    // Builds the entity of the class (by id) at the place: its GameObject, the class's component,
    // the model (the class's "Mesh" property, loaded through DataLoader), then Init and PostInit.
    // The caller hands it to World.SpawnEntityInWorld.
    public static Entity CreateEntity(int _et, Vector3 _transformPos, Vector3 _rotation)
    {
        return Create(_et, _transformPos, _rotation, nextEntityId);
    }

    // The entity gets that id; the ids given later come after it.
    private static Entity Create(int _et, Vector3 _transformPos, Vector3 _rotation, int _id)
    {
        EntityClass ec;
        if (!EntityClass.list.TryGetValue(_et, out ec) || ec.classname == null)
        {
            return null;
        }
        GameObject go = new GameObject(ec.entityClassName);
        go.transform.position = _transformPos;
        go.transform.rotation = Quaternion.Euler(_rotation);
        if (ec.Properties.Contains("Mesh"))
        {
            GameObject prefab = DataLoader.LoadAsset<GameObject>(ec.Properties.GetString("Mesh"));
            if (prefab != null)
            {
                GameObject model = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                model.name = "Model";
                if (typeof(EntityVehicle).IsAssignableFrom(ec.classname))
                {
                    // A vehicle's model parts sit right under the entity.
                    while (model.transform.childCount > 0)
                    {
                        model.transform.GetChild(0).SetParent(go.transform, false);
                    }
                    UnityEngine.Object.DestroyImmediate(model);
                }
            }
        }
        Entity e = (Entity)go.AddComponent(ec.classname);
        e.entityId = _id;
        nextEntityId = Math.Max(nextEntityId, _id + 1);
        e.position = _transformPos;
        e.rotation = _rotation;
        go.name = ec.entityClassName + "_" + e.entityId;
        e.Init(_et, new EntityInstanceAssets(), new EModelInstanceAssets());
        e.PostInit();
        return e;
    }

    // A saved entity keeps its saved id.
    public static Entity CreateEntity(EntityCreationData _ecd)
    {
        Entity e = Create(_ecd.entityClass, _ecd.pos, _ecd.rot, _ecd.id != -1 ? _ecd.id : nextEntityId);
        return e;
    }
}

// Stand-in for the game's model of an entity: the transform that holds its body and the avatar
// controller on it.
public class EModelBase : MonoBehaviour
{
    public Entity entity;
    public AvatarController avatarController;
    protected Transform modelTransform;

    public virtual void Init(Entity _entity)
    {
        entity = _entity;
        if (_entity is EntityVehicle)
        {
            modelTransform = _entity.transform;
        }
        else
        {
            modelTransform = _entity.transform.Find("Model");
            if (modelTransform == null)
            {
                GameObject m = new GameObject("Model");
                m.transform.SetParent(_entity.transform, false);
                modelTransform = m.transform;
            }
            avatarController = modelTransform.GetComponent<AvatarController>();
            if (avatarController == null)
            {
                avatarController = modelTransform.gameObject.AddComponent<AvatarController>();
            }
            if (modelTransform.GetComponent<IKController>() == null)
            {
                modelTransform.gameObject.AddComponent<IKController>();
            }
        }
    }

    public Transform GetModelTransform()
    {
        return modelTransform;
    }
}

// Stand-in for the game's avatar controller: keeps the animation values set on it and animates
// the body (standing, or sitting while the entity rides).
public class AvatarController : MonoBehaviour
{
    public static readonly int vehiclePoseHash = EntityClass.FromString("VehiclePose");

    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();

    public int GetVehicleAnimation()
    {
        int v;
        return ints.TryGetValue(vehiclePoseHash, out v) ? v : -1;
    }

    public void SetVehicleAnimation(int _animHash, int _pose)
    {
        ints[_animHash] = _pose;
    }

    // The body's animation, before any LateUpdate: each frame the bones under the model go back to
    // the pose they were built in, and while the entity rides a vehicle into the sitting pose
    // (hips on the seat point, thighs forward, shins down, arms forward and down).
    private Transform[] restBones;
    private Vector3[] restPos;
    private Quaternion[] restRot;

    private void Update()
    {
        if (restBones == null)
        {
            restBones = GetComponentsInChildren<Transform>(true);
            restPos = new Vector3[restBones.Length];
            restRot = new Quaternion[restBones.Length];
            for (int i = 0; i < restBones.Length; i++)
            {
                restPos[i] = restBones[i].localPosition;
                restRot[i] = restBones[i].localRotation;
            }
        }
        Entity e = GetComponentInParent<Entity>();
        bool sit = e != null && e.AttachedToEntity != null;
        for (int i = 0; i < restBones.Length; i++)
        {
            Transform b = restBones[i];
            if (b == null || b == transform)
            {
                continue;
            }
            b.localPosition = restPos[i];
            b.localRotation = restRot[i];
            if (!sit)
            {
                continue;
            }
            switch (b.name)
            {
                case "Hips":
                    b.localPosition = new Vector3(restPos[i].x, 0.1f, restPos[i].z);
                    break;
                case "LeftUpLeg":
                case "RightUpLeg":
                    b.localRotation = Quaternion.Euler(-90f, 0f, 0f) * restRot[i];
                    break;
                case "LeftLeg":
                case "RightLeg":
                    b.localRotation = Quaternion.Euler(90f, 0f, 0f) * restRot[i];
                    break;
                case "LeftArm":
                    b.localRotation = Quaternion.Euler(0f, 90f, 30f) * restRot[i];
                    break;
                case "RightArm":
                    b.localRotation = Quaternion.Euler(0f, -90f, -30f) * restRot[i];
                    break;
            }
        }
    }
}

// Stand-in for the game's IK controller on a body: the hand and foot targets it reaches for.
public class IKController : MonoBehaviour
{
    // One IK goal: a transform to follow, or a position and rotation.
    public struct Target
    {
        public AvatarIKGoal avatarGoal;
        public Transform transform;
        public Vector3 position;
        public Vector3 rotation;
    }

    public List<Target> targets = new List<Target>();

    private readonly List<KeyValuePair<Transform, Target>> rig = new List<KeyValuePair<Transform, Target>>();

    public void SetTargets(List<Target> _targets)
    {
        targets = _targets != null ? new List<Target>(_targets) : new List<Target>();
        ModifyRig();
    }

    // Binds each target to the body bone named after its goal ("LeftHand", "RightFoot" ...).
    public void ModifyRig()
    {
        rig.Clear();
        foreach (Target t in targets)
        {
            Transform bone = FindBone(transform, t.avatarGoal.ToString());
            if (bone != null)
            {
                rig.Add(new KeyValuePair<Transform, Target>(bone, t));
            }
        }
    }

    // Puts each bound bone on its target's transform.
    private void LateUpdate()
    {
        foreach (KeyValuePair<Transform, Target> kv in rig)
        {
            if (kv.Key != null && kv.Value.transform != null)
            {
                kv.Key.position = kv.Value.transform.position;
                kv.Key.rotation = kv.Value.transform.rotation;
            }
        }
    }

    private static Transform FindBone(Transform _t, string _name)
    {
        if (_t.name == _name)
        {
            return _t;
        }
        for (int i = 0; i < _t.childCount; i++)
        {
            Transform r = FindBone(_t.GetChild(i), _name);
            if (r != null)
            {
                return r;
            }
        }
        return null;
    }
}
