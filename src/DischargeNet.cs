/*
 * Carries one discharger salvo between machines. MzDischNet.Send packs vehicle id, side,
 * selection, count, range, seed and shooter into a NetPackageMzDischarge. On the receiving side,
 * ProcessPackage passes it through MzTurretNet.Relay and then replays it with MzDischarger.Remote.
 * The seed travels unchanged from sender to Remote.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace BriteNor
{
    /// <summary>
    /// Sends a discharger salvo to the other players: the server sends it to
    /// clients within range, a client sends it to the server.
    /// </summary>
    public static class MzDischNet
    {
        public static void Send(int veh, int side, int sel, int n, float range, int seed, int shooter)
        {
            try
            {
                // Nothing is sent unless MzTurretNet.Online reports true.
                if (!MzTurretNet.Online())
                    return;
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                NetPackageMzDischarge pkg = NetPackageManager.GetPackage<NetPackageMzDischarge>()
                    .Setup(veh, side, sel, n, range, seed, shooter);
                // Server and client take different paths. A client always sends to the server and
                // never straight to other clients.
                if (cm.IsServer)
                    cm.SendPackage(pkg, false, -1, -1, veh, null, 400, false);
                else
                    cm.SendToServer(pkg, false);
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDischarger] net: " + e.Message);
            }
        }
    }

    [Preserve]
    public class NetPackageMzDischarge : NetPackage
    {
        private int veh;
        private int seed;
        private int shooter;
        private byte side;
        private byte sel;
        private byte n;
        private float range;

        /// <summary>
        /// side, sel and n are narrowed to bytes, so values above 255 wrap; for example, 300
        /// becomes 44.
        /// </summary>
        public NetPackageMzDischarge Setup(int v, int sd, int sl, int cnt, float r, int sdd, int sh)
        {
            veh = v;
            side = (byte)sd;
            sel = (byte)sl;
            n = (byte)cnt;
            range = r;
            seed = sdd;
            shooter = sh;
            return this;
        }

        /// <summary>
        /// Fields are read in the same order and widths that write emits them: int, three bytes,
        /// float, int, int.
        /// </summary>
        public override void read(PooledBinaryReader r)
        {
            veh = r.ReadInt32();
            side = r.ReadByte();
            sel = r.ReadByte();
            n = r.ReadByte();
            range = r.ReadSingle();
            seed = r.ReadInt32();
            shooter = r.ReadInt32();
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(veh);
            w.Write(side);
            w.Write(sel);
            w.Write(n);
            w.Write(range);
            w.Write(seed);
            w.Write(shooter);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null)
                return;
            // Fields are copied into locals so the relay lambda captures plain values rather than
            // this package.
            int vehId = veh;
            int sideNo = side;
            int selNo = sel;
            int count = n;
            int seedNo = seed;
            int shooterId = shooter;
            float reach = range;
            // Relay is given a factory for a fresh, identical package. When Relay returns false,
            // the salvo is not played on this machine.
            if (!MzTurretNet.Relay(this, vehId, () =>
                NetPackageManager.GetPackage<NetPackageMzDischarge>()
                    .Setup(vehId, sideNo, selNo, count, reach, seedNo, shooterId)))
                return;
            MzDischarger.Remote(_world, vehId, sideNo, selNo, count, reach, seedNo, shooterId);
        }
    }
}
