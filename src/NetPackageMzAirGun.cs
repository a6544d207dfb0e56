/*
 * Carries a plane gunner's gun direction (in the gun frame) and whether a shot went off since the
 * last package. Send goes out only when another player is connected (MzTurretNet.Online): a
 * client sends to the server, the server sends around the plane. On receipt MzTurretNet.Relay
 * checks that the sender may control the plane and, on the server, passes a fresh copy to the
 * other clients, not back to the sender; a machine that runs MzAirPlanes (a client) then hands
 * the values to MzAirPlanes.RemoteGun, which turns the turret and replays the fire as ghosts.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace BriteNor
{
    [Preserve]
    public class NetPackageMzAirGun : NetPackage
    {
        int veh; Vector3 dir; bool fired;

        public static void Send(int vehId, Vector3 dirGunLocal, bool fired)
        {
            try
            {
                if (!MzTurretNet.Online()) return;
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                NetPackage p = NetPackageManager.GetPackage<NetPackageMzAirGun>().Setup(vehId, dirGunLocal, fired);
                if (cm.IsServer) cm.SendPackage(p, false, -1, -1, vehId, null, 400, false);
                else cm.SendToServer(p);
            }
            catch (Exception e) { Log.Warning("[PellavioAir] net gun: " + e.Message); }
        }

        public NetPackageMzAirGun Setup(int v, Vector3 d, bool f) { veh = v; dir = d; fired = f; return this; }
        public override void read(PooledBinaryReader r) { veh = r.ReadInt32(); dir = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); fired = r.ReadBoolean(); }
        public override void write(PooledBinaryWriter w) { base.write(w); w.Write(veh); w.Write(dir.x); w.Write(dir.y); w.Write(dir.z); w.Write(fired); }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            Vector3 d = dir; bool f = fired;
            if (!MzTurretNet.Relay(this, veh, () => NetPackageManager.GetPackage<NetPackageMzAirGun>().Setup(veh, d, f))) return;
            // A dedicated server has no MzAirPlanes and only relays.
            if (MzAirPlanes.Instance != null) MzAirPlanes.Instance.RemoteGun(veh, d, f);
        }
    }
}
