using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimAdminForge.Tests
{
    /// <summary>
    /// A fresh stand-in world with the plug-in loaded the way the mod loader loads it: the DLL in
    /// BepInEx/plugins, the Chainloader, then the world boot.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        public readonly string Root;
        public readonly List<string> Log = new List<string>();

        public TestWorld(WorldMode mode = WorldMode.ListenHost, Action beforeBoot = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "vaf-test-" + Guid.NewGuid().ToString("N"));
            EngineLoop.Reset();
            BepInEx.Logging.Logger.LogEvent += OnLog;
            Chainloader.Initialize(Root);
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(Paths.PluginPath, "ValheimAdminForge.dll"));
            beforeBoot?.Invoke();
            Chainloader.Start();
            GameWorld.Boot(mode, Root);
            EngineLoop.RunFrame();
        }

        private void OnLog(object sender, BepInEx.Logging.LogEventArgs e) => Log.Add(e.Level + ": " + e.Data);

        public static Player Me => Player.m_localPlayer;

        public static List<string> Messages => MessageHud.instance.m_messages;

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.RunFrame();
        }

        /// <summary>A remote client on the server, joined over an in-memory socket pair.</summary>
        public static Remote Join(string platformId, string name, Vector3 pos)
        {
            MemorySocket.CreatePair(platformId, out MemorySocket serverEnd, out MemorySocket clientEnd);
            var remote = new Remote { Rpc = new ZRpc(clientEnd) };
            remote.Peer = ZNet.instance.AcceptPeer(serverEnd, name);
            remote.Peer.m_characterID = new ZDOID(remote.Peer.m_uid, 7u);
            remote.Peer.m_refPos = pos;
            foreach (string rpc in new[] { "VAF_Exec", "VAF_Response", "VAF_AdminStatus", "VAF_DropGhost", "VAF_Tags" })
            {
                string name2 = rpc;
                remote.Rpc.Register<ZPackage>(rpc, (r, p) => remote.Received.Add((name2, p)));
            }
            return remote;
        }

        public void Dispose()
        {
            Gui.AdminWindow.IsOpen = false;
            if (Chainloader.ManagerObject != null) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            GameWorld.Shutdown();
            EngineLoop.Reset();
            BepInEx.Logging.Logger.LogEvent -= OnLog;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Runs frames until done() holds or the simulated seconds run out; returns done().</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float end = Time.realtimeSinceStartup + seconds; !done() && Time.realtimeSinceStartup < end;) EngineLoop.RunFrame();
            return done();
        }

        /// <summary>Opens the admin window on a tab (tests go back to "Items", where the window starts).</summary>
        public static void OpenTab(string tab)
        {
            Gui.AdminWindow.IsOpen = true;
            EngineLoop.Click(tab);
            Frames(2);
        }
    }

    /// <summary>The client end of a remote player: what the server sent it.</summary>
    internal sealed class Remote
    {
        public ZNetPeer Peer;
        public ZRpc Rpc;
        public readonly List<(string Name, ZPackage Pkg)> Received = new List<(string, ZPackage)>();

        public void Request(string command, ZPackage args, int version = 2)
        {
            var pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(command);
            pkg.Write(args);
            Rpc.Invoke("VAF_Request", pkg);
        }

        /// <summary>Runs a frame so the server handles what was sent, then reads the replies.</summary>
        public void Pump()
        {
            EngineLoop.RunFrame();
            Rpc.Update();
        }
    }
}
