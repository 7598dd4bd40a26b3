/*
 * Provides a diagnostic ping over a routed RPC. GameStartPatch runs after Game.Start and registers
 * both this RPC and TechniqueNetwork's handlers. Each registration returns early if
 * ZRoutedRpc.instance does not exist yet. SendPing sends the sender's name, and OnPing logs it and
 * prints it to the console.
 */
using System;
using HarmonyLib;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Networking
{
    /// <summary>
    /// Registers a JJK RPC on every routed client and server.
    /// We hook Game.Start (which runs everywhere).
    /// </summary>
    public static class NetworkProbe
    {
        public const string RpcName = "JJK_Ping";
        /// <summary>
        /// Set only after registration succeeds; SendPing refuses to send until then.
        /// </summary>
        static bool _hooked;

        public static void Register()
        {
            // Deliberately empty: we register inside Game.Start (OnRpcReady).
        }

        public static void OnRpcReady()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(RpcName, OnPing);
            _hooked = true;
            Log.Info("Network RPC registered");
        }

        public static void SendPing()
        {
            if (!_hooked || ZRoutedRpc.instance == null)
            {
                Log.Warn("RPC not ready (load a world first)");
                return;
            }
            // The name sent is the local player's name if one exists, otherwise "server" on a
            // dedicated server, otherwise "unknown".
            string who = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName()
                : (ZNet.instance && ZNet.instance.IsDedicated() ? "server" : "unknown");
            // Target peer id 0 is passed as the receiver.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, who);
        }

        static void OnPing(long sender, string who)
        {
            // The label reflects the receiving side, so one ping can be logged as SERVER on one
            // machine and CLIENT on another.
            var where = ZNet.instance && ZNet.instance.IsServer() ? "SERVER" : "CLIENT";
            Log.Info($"Ping received from '{who}' (peer {sender}) on {where}");
            Console.instance?.Print("[JJK] ping from " + who);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        static void Postfix()
        {
            NetworkProbe.OnRpcReady();
            TechniqueNetwork.OnRpcReady();
        }
    }
}
