/*
 * Carries one release from a plane or drone: the plane, the owner, the weapon type, the world
 * point and velocity of the store, and the laser spot it guides to. Send goes out only when
 * another player is connected (MzTurretNet.Online): a client sends to the server, the server
 * sends around the plane. On receipt MzTurretNet.Relay checks that the sender may control the
 * plane and, on the server, passes a fresh copy to the other clients, not back to the sender.
 * The server then keeps the ground loaded where a store that is not a gun round will land
 * (MzAirGround.Track), and a machine that runs MzAirPlanes (a client) replays the release as a
 * ghost through MzAirPlanes.Ghost.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace BriteNor
{
    [Preserve]
    public class NetPackageMzAirDrop : NetPackage
    {
        int plane, owner, type; Vector3 pos, vel; bool lased; Vector3 lase;

        public static void Send(int planeId, int owner, int type, Vector3 worldPos, Vector3 vel, bool lased, Vector3 laseWorld)
        {
            try
            {
                if (!MzTurretNet.Online()) return;
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                NetPackage p = NetPackageManager.GetPackage<NetPackageMzAirDrop>().Setup(planeId, owner, type, worldPos, vel, lased, laseWorld);
                if (cm.IsServer) cm.SendPackage(p, false, -1, -1, planeId, null, 400, false);
                else cm.SendToServer(p);
            }
            catch (Exception e) { Log.Warning("[PellavioAir] net drop: " + e.Message); }
        }

        public NetPackageMzAirDrop Setup(int pl, int ow, int ty, Vector3 p, Vector3 v, bool la, Vector3 lw)
        {
            plane = pl; owner = ow; type = ty; pos = p; vel = v; lased = la; lase = lw;
            return this;
        }
        public override void read(PooledBinaryReader r)
        {
            plane = r.ReadInt32(); owner = r.ReadInt32(); type = r.ReadInt32();
            pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            lased = r.ReadBoolean();
            lase = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(plane); w.Write(owner); w.Write(type);
            w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
            w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
            w.Write(lased);
            w.Write(lase.x); w.Write(lase.y); w.Write(lase.z);
        }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            int pl = plane, ow = owner, ty = type; Vector3 p = pos, v = vel, lw = lase; bool la = lased;
            if (!MzTurretNet.Relay(this, pl, () => NetPackageManager.GetPackage<NetPackageMzAirDrop>().Setup(pl, ow, ty, p, v, la, lw))) return;
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Gun rounds fall nowhere worth loading; everything else, including a type the weapon
            // library does not know, gets its ground kept loaded, as MzAirPlanes does for its own.
            MzAirWeapon w = MzAirWeapons.Get(ty);
            if (cm != null && cm.IsServer && (w == null || !w.gun)) MzAirGround.Track(p, v, la, lw);
            if (MzAirPlanes.Instance != null) MzAirPlanes.Instance.Ghost(pl, ow, ty, p, v, la, lw);
        }
    }
}
