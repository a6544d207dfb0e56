/*
 * Sends turret aim, main-gun shots and coaxial fire as network packages, but only when another
 * player is connected, and applies the packages that arrive. A client sends to the server, and the
 * server sends around the vehicle itself. On receipt, each package's ProcessPackage decodes its
 * fields and asks Relay whether the sender may control this vehicle. If so, the server forwards a
 * fresh copy to the other clients, and the values are handed to MzTurret.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace BriteNor
{
    public static class MzTurretNet
    {
        /// <summary>
        /// True when this machine is a client, or a server with at least one connected client; a
        /// lone host, or any exception during the lookup, counts as offline, so nothing is sent.
        /// </summary>
        public static bool Online()
        {
            try
            {
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                return cm != null && (cm.IsClient || (cm.IsServer && cm.Clients != null && cm.Clients.Count > 0));
            }
            catch { return false; }
        }

        /// <summary>
        /// A server has no server above it, so it sends the package out itself, keyed to the entity
        /// id that MzTurret.VehIdOfKey makes from the key; a client sends everything to the server,
        /// which passes it on through Relay.
        /// </summary>
        private static void Out(NetPackage p, int vehId)
        {
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null) return;
            if (cm.IsServer) cm.SendPackage(p, false, -1, -1, MzTurret.VehIdOfKey(vehId), null, 400, false);
            else cm.SendToServer(p);
        }

        /// <summary>
        /// Each Send method builds a pooled package only when Online is true, and logs any failure
        /// instead of throwing, so a network error never interrupts aiming or firing.
        /// </summary>
        public static void SendAim(int vehId, float yaw, float elev)
        {
            try { if (Online()) Out(NetPackageManager.GetPackage<NetPackageMzTurretAim>().Setup(vehId, yaw, elev), vehId); }
            catch (Exception e) { Log.Warning("[PellavioTurret] net aim: " + e.Message); }
        }

        public static void SendCoax(int vehId, Vector3 endAbs, bool tracer)
        {
            try { if (Online()) Out(NetPackageManager.GetPackage<NetPackageMzTurretCoax>().Setup(vehId, endAbs, tracer), vehId); }
            catch (Exception e) { Log.Warning("[PellavioTurret] net coax: " + e.Message); }
        }

        public static void SendShot(int vehId, Vector3 endAbs, int ammoIdx = -1)
        {
            try { if (Online()) Out(NetPackageManager.GetPackage<NetPackageMzTurretShot>().Setup(vehId, endAbs, ammoIdx), vehId); }
            catch (Exception e) { Log.Warning("[PellavioTurret] net shot: " + e.Message); }
        }

        // server: rebroadcast to the other clients if the sender rides the vehicle, or owns it unmanned and is close by.
        // Returns true if the package should be processed locally too.
        public static bool Relay(NetPackage p, int vehId, Func<NetPackage> copy)
        {
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // On a client no check is made, and every package is applied locally.
            if (cm == null || !cm.IsServer) return true;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null || p.Sender == null) return false;
            var ep = w.GetEntity(p.Sender.entityId) as EntityPlayer;
            int intId = MzTurret.VehIdOfKey(vehId);
            // The sender passes if riding this vehicle. Otherwise it passes only if the vehicle
            // exists, has no main rider, is owned by the sender and is closer than 150 m, since
            // 22500 is 150 squared. Any exception counts as a failure.
            if (ep == null || ep.AttachedToEntity == null || ep.AttachedToEntity.entityId != intId)
            {
                bool ok = false;
                try
                {
                    var ev = w.GetEntity(intId) as EntityVehicle;
                    ok = ep != null && ev != null && ev.AttachedMainEntity == null
                         && ev.IsOwner(p.Sender.InternalId)
                         && (ev.position - ep.position).sqrMagnitude < 22500f; // 150m sanity cap
                }
                catch { }
                if (!ok) return false;
            }
            // The received instance is not resent: the caller's copy function builds a new package
            // from the decoded values. The sender's entity id is passed to SendPackage next to the
            // vehicle id.
            var q = copy();
            cm.SendPackage(q, false, -1, p.Sender.entityId, intId, null, 400, false);
            return true;
        }
    }

    [Preserve]
    public class NetPackageMzTurretAim : NetPackage
    {
        /// <summary>
        /// Yaw and elevation travel as shorts to keep this frequent package small; it is the only
        /// one sent with ReliableDelivery false.
        /// </summary>
        int veh; short yaw, elev;
        public override bool ReliableDelivery => false;
        public NetPackageMzTurretAim Setup(int v, float y, float e)
        {
            veh = v;
            // Yaw is wrapped into [0, 360), scaled to 0.02° steps and shifted by 9000 so it fits a
            // short. For example, 90° becomes 270*50-9000 = 4500, and Yaw decodes
            // (4500+9000)/50-180 = 90.
            yaw = (short)Mathf.Clamp(Mathf.RoundToInt(Mathf.Repeat(y + 180f, 360f) * 50f - 9000f), short.MinValue + 1, short.MaxValue);
            // Elevation keeps 0.01° steps, and anything beyond ±327.67° is clamped.
            elev = (short)Mathf.Clamp(Mathf.RoundToInt(e * 100f), short.MinValue + 1, short.MaxValue);
            return this;
        }
        public float Yaw => (yaw + 9000f) / 50f - 180f;
        public float Elev => elev / 100f;
        public override void read(PooledBinaryReader r)
        {
            veh = r.ReadInt32(); yaw = r.ReadInt16(); elev = r.ReadInt16();
        }
        public override void write(PooledBinaryWriter w)
        {
            base.write(w); w.Write(veh); w.Write(yaw); w.Write(elev);
        }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            float y = Yaw, e = Elev;
            // The copy is built from the already rounded values, so relaying re-encodes them to
            // the same shorts.
            if (!MzTurretNet.Relay(this, veh, () => NetPackageManager.GetPackage<NetPackageMzTurretAim>().Setup(veh, y, e))) return;
            MzTurret.RemoteAim(_world, veh, y, e);
        }
    }

    [Preserve]
    public class NetPackageMzTurretShot : NetPackage
    {
        int veh; Vector3 end; byte ammo = 255;
        /// <summary>
        /// The ammo index fits one byte, with 255 meaning none; any index outside 0..254, such as
        /// -1 or 300, is sent as 255 and read back as -1.
        /// </summary>
        public NetPackageMzTurretShot Setup(int v, Vector3 endAbs, int ammoIdx = -1) { veh = v; end = endAbs; ammo = (byte)(ammoIdx >= 0 && ammoIdx < 255 ? ammoIdx : 255); return this; }
        public override void read(PooledBinaryReader r) { veh = r.ReadInt32(); end = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); ammo = r.ReadByte(); }
        public override void write(PooledBinaryWriter w) { base.write(w); w.Write(veh); w.Write(end.x); w.Write(end.y); w.Write(end.z); w.Write(ammo); }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            Vector3 e = end; int a = ammo == 255 ? -1 : ammo;
            if (!MzTurretNet.Relay(this, veh, () => NetPackageManager.GetPackage<NetPackageMzTurretShot>().Setup(veh, e, a))) return;
            MzTurret.RemoteShot(_world, veh, e, a);
        }
    }

    public class NetPackageMzTurretCoax : NetPackage
    {
        int veh; Vector3 end; bool tracer;
        public NetPackageMzTurretCoax Setup(int v, Vector3 endAbs, bool tr) { veh = v; end = endAbs; tracer = tr; return this; }
        /// <summary>
        /// Same layout as the shot package, but with a tracer flag in place of the ammo byte.
        /// </summary>
        public override void read(PooledBinaryReader r) { veh = r.ReadInt32(); end = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); tracer = r.ReadBoolean(); }
        public override void write(PooledBinaryWriter w) { base.write(w); w.Write(veh); w.Write(end.x); w.Write(end.y); w.Write(end.z); w.Write(tracer); }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            Vector3 e = end; bool t = tracer;
            if (!MzTurretNet.Relay(this, veh, () => NetPackageManager.GetPackage<NetPackageMzTurretCoax>().Setup(veh, e, t))) return;
            MzTurret.RemoteCoax(_world, veh, e, t);
        }
    }
}
