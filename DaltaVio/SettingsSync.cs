/*
 * Chooses the settings the patches read: the server's once a valid copy has come from the
 * session's server peer, otherwise the local ones. A server sends its local settings to every peer
 * when its config changes and to each peer as it joins, and clients accept only messages from the
 * server peer. The ZNet.Awake patch resets the received copy and the remembered Talnerel zones for
 * every session. ConfigWatcher turns file system events from a background thread into one config
 * reload on the main thread, after a short delay.
 */
using HarmonyLib;
using System;
using System.IO;
using BepInEx.Configuration;
using DaltaVio.Core;
using UnityEngine;

namespace DaltaVio
{
    static class SettingsSync
    {
        // Both sides register the same command; only clients act on it.
        const string SettingsRpc = "MPS_Settings";

        static ScalingSettings local = ScalingSettings.Default;
        /// <summary>
        /// Null until a valid message arrives in this session.
        /// </summary>
        static ScalingSettings fromServer;

        /// <summary>
        /// While a server copy is held, local config changes on a client have no effect on scaling.
        /// </summary>
        public static ScalingSettings Current => fromServer ?? local;

        public static void Initialize(ScalingSettings settings) => local = settings;

        public static void OnLocalSettingsChanged(ScalingSettings settings)
        {
            local = settings;
            // Only the server broadcasts; a client just updates its own local copy.
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                SendTo(0L);                                  // 0 = everyone connected
        }

        static void SendTo(long peer) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, SettingsRpc, local.Encode());

        static void OnSettings(long sender, string encoded)
        {
            // On a server the server peer is null, so a server never adopts settings sent to it.
            var server = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
            if (server == null || sender != server.m_uid)
                return;                                      // only the session's server may set this
            // An unreadable message leaves any earlier server copy in place.
            if (ScalingSettings.TryDecode(encoded, out var settings))
            {
                fromServer = settings;
                Plugin.Detail("Using the server's settings: " + encoded);
            }
            else
                Plugin.Log.LogWarning("Ignoring unreadable settings from the server: " + encoded);
        }

        // Every session registers the command anew; a server also sends its
        // settings to each peer that joins.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        static class ZNetAwakePatch
        {
            static void Postfix(ZNet __instance)
            {
                fromServer = null;                           // re-exchange for this session
                Places.Reset();                              // remembered spots belong to a world
                ZRoutedRpc.instance.Register<string>(SettingsRpc, OnSettings);
                // Only a server adds SendTo, so each peer that joins gets the server's current
                // local settings.
                if (__instance.IsServer())
                    ZRoutedRpc.instance.m_onNewPeer += SettingsSync.SendTo;
            }
        }
    }

    // A watcher event can fire while the file is still being written, so reload
    // once after a short delay instead.
    sealed class ConfigWatcher : IDisposable
    {
        const float Delay = 1f;

        readonly ConfigFile config;
        readonly FileSystemWatcher watcher;
        /// <summary>
        /// Written by watcher events on another thread and read by Tick on the main thread.
        /// </summary>
        volatile bool changed;
        /// <summary>
        /// -1 means no reload is scheduled.
        /// </summary>
        float reloadAt = -1f;

        public ConfigWatcher(ConfigFile config)
        {
            this.config = config;

            var path = config.ConfigFilePath;
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false
            };
            watcher.Changed += OnFileEvent;
            watcher.Created += OnFileEvent;
            watcher.Renamed += OnFileEvent;
            watcher.EnableRaisingEvents = true;
        }

        void OnFileEvent(object sender, FileSystemEventArgs e) => changed = true;

        public void Tick()
        {
            // Every new event pushes the reload back, so a burst of writes gives a single reload
            // one second after Tick last saw a change.
            if (changed)
            {
                changed = false;
                reloadAt = Time.realtimeSinceStartup + Delay;
            }
            if (reloadAt < 0f || Time.realtimeSinceStartup < reloadAt)
                return;
            reloadAt = -1f;
            // The scheduled reload is dropped when the file is missing.
            if (!File.Exists(config.ConfigFilePath))
                return;                                      // deleted: keep the values in memory
            try
            {
                // Saving is turned off during the reload so that the SettingChanged handlers it
                // fires do not write the file again.
                var saveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;              // Reload() fires SettingChanged
                config.Reload();
                config.SaveOnConfigSet = saveOnSet;
                Plugin.Log.LogInfo("Config file changed on disk: settings reloaded.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not reload the config file: " + e.Message);
            }
        }

        public void Dispose()
        {
            // Events are stopped before the watcher is disposed.
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
