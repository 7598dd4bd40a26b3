/*
 * Carries technique effects between peers over routed RPCs, registered in OnRpcReady from the
 * Game.Start postfix. Push is sent to the peer that owns the target player. Stun and go-home are
 * broadcast, and each receiver acts on its own local player. VFX parameters are packed into a
 * ZPackage and replayed with JJKVfx.Play, while cast notices are only logged. Before registration,
 * stun, go-home and VFX run locally with sender 0, and push and cast notices are dropped.
 */
using System;
using JujutsuValheim.Core;
using JujutsuValheim.Techniques;
using UnityEngine;

namespace JujutsuValheim.Networking
{
    /// <summary>
    /// Minimal multiplayer for techniques: routed RPCs for cast notices,
    /// VFX, push, stun and go-home.
    /// </summary>
    public static class TechniqueNetwork
    {
        public const string RpcCast = "JJK_Cast";      // (string casterName, string techId)
        public const string RpcVfx  = "JJK_Vfx";       // (ZPackage)

        /// <summary>
        /// Set only after all five handlers are registered.
        /// </summary>
        static bool _registered;

        public static void OnRpcReady()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string, string>(RpcCast, OnCast);
            ZRoutedRpc.instance.Register<ZPackage>(RpcVfx, OnVfx);
            // These names are consts declared below; their values are fixed at compile time, so
            // declaration order does not matter.
            ZRoutedRpc.instance.Register<Vector3, float>(RpcPush, OnPush);
            ZRoutedRpc.instance.Register<Vector3, float, float>(RpcStun, OnStun);
            ZRoutedRpc.instance.Register<Vector3, float, float>(RpcGoHome, OnGoHome);
            _registered = true;
        }
        const string RpcPush = "JJK_Push";
        const string RpcStun = "JJK_Stun";
        const string RpcGoHome = "JJK_GoHome";

        public static void SendPush(Player target, Vector3 dir, float force)
        {
            if (!_registered || ZRoutedRpc.instance == null || !target) return;
            // target is remotely owned by another player -> send by that owner's UID.
            // If it's local we would skip messaging ourselves, so apply directly.
            if (target == Player.m_localPlayer) { OnPush(0, dir, force); return; }
            // The owning peer is addressed through the player's ZDOID UserID. The receiver then
            // applies the push to its own local player.
            ZRoutedRpc.instance.InvokeRoutedRPC(target.GetZDOID().UserID, RpcPush, dir, force);
        }

        static void OnPush(long sender, Vector3 dir, float force)
        {
            // Dead players ignore pushes. Exceptions from ApplyPushback are logged at debug level
            // and not rethrown.
            var p = Player.m_localPlayer; if (p == null || p.IsDead()) return;
            try { p.ApplyPushback(dir, force); } catch (Exception e) { Log.Debug("Push failed: " + e.Message); }
        }

        /// <summary>Asks every client to schedule a trip home when inside the radius.</summary>
        public static void BroadcastGoHome(Vector3 center, float radius, float delay)
        {
            // Without RPCs, only this machine schedules the trip home.
            if (!_registered || ZRoutedRpc.instance == null) { OnGoHome(0, center, radius, delay); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGoHome, center, radius, delay);
        }

        static void OnGoHome(long sender, Vector3 center, float radius, float delay)
            => Fingers.SukunaLoadCover.ScheduleHome(center, radius, delay);

        // ---------------------------------------------------------- stun
        public static void BroadcastStun(Vector3 center, float radius, float seconds)
        {
            if (!_registered || ZRoutedRpc.instance == null) { OnStun(0, center, radius, seconds); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcStun, center, radius, seconds);
        }

        static void OnStun(long sender, Vector3 center, float radius, float seconds)
        {
            var p = Player.m_localPlayer; if (p == null) return;
            // Vector3.Distance includes height. Example: a player 6 m away horizontally and 6 m
            // above the center is about 8.5 m away, so with radius 8 they are not stunned.
            if (Vector3.Distance(p.transform.position, center) > radius) return;
            Combat.BossControl.Stun(seconds);
        }

        public static void BroadcastCast(Character caster, Techniques.Technique t)
        {
            if (!_registered || ZRoutedRpc.instance == null) return;
            // Players are named by their player name; any other character by its GameObject name.
            string who = caster is Player pl ? pl.GetPlayerName() : caster.name;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCast, who, t.Id);
        }

        public static void BroadcastVfx(VFX.VfxKind k, Vector3 pos, float radius, float dur = 0f, bool max = false, ZDOID owner = default, Vector3 target = default)
        {
            if (!_registered || ZRoutedRpc.instance == null) { VFX.JJKVfx.Play(k, pos, radius, dur, max, owner, target); return; }
            var pkg = new ZPackage();
            // The write order must match the read order in OnVfx: kind, position, radius,
            // duration, max flag, owner, target. Changing one side without the other misreads
            // every later field.
            pkg.Write((int)k); pkg.Write(pos); pkg.Write(radius); pkg.Write(dur); pkg.Write(max);
            pkg.Write(owner); pkg.Write(target);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcVfx, pkg);
        }

        static void OnVfx(long sender, ZPackage pkg)
        {
            int k = pkg.ReadInt(); var pos = pkg.ReadVector3();
            float r = pkg.ReadSingle(), d = pkg.ReadSingle(); bool max = pkg.ReadBool();
            var owner = pkg.ReadZDOID(); var target = pkg.ReadVector3();
            // The int kind is cast back to VfxKind, so both peers need the same enum values.
            VFX.JJKVfx.Play((VFX.VfxKind)k, pos, r, d, max, owner, target);
        }

        static void OnCast(long sender, string who, string techId)
        {
            // Informational only.
            bool server = ZNet.instance && ZNet.instance.IsServer();
            Log.Info($"Cast event '{techId}' from '{who}' received on {(server ? "SERVER" : "CLIENT")}");
        }
    }
}
