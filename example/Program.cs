// The host's part: boots the stand-in world in the mode the arguments name, puts the plug-in into
// <root>/BepInEx/plugins, lets the Chainloader load every plug-in found there, runs frames at about 30 a second
// and reads one command a line from standard input until `quit` or the end of input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Hands lines from the stdin reader thread to the main loop, which is the only place commands
    /// run, so every command runs between frames.
    /// </summary>
    private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    /// <summary>
    /// Frames still to run before another command is taken. It is set by "wait N" and counted down
    /// once per frame, so "wait 3" lets three frames pass.
    /// </summary>
    private static int _waitFrames;
    /// <summary>
    /// Set by "screen". It holds back further commands until one frame has run, and the screen
    /// printed is the one after that frame.
    /// </summary>
    private static bool _printScreen;

    private static int Main(string[] args)
    {
        // Gives the word after a flag, or the fallback when the flag is absent or is the last
        // argument. For example, "--port 2500" yields "2500", while a trailing "--port" yields the
        // fallback.
        string Arg(string flag, string fallback)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        // Checks the flags in a fixed order: --dedicated wins over --server, which wins over
        // --connect. With none of them the mode is single player.
        WorldMode mode = args.Contains("--dedicated") ? WorldMode.DedicatedServer
            : args.Contains("--server") ? WorldMode.ListenHost
            : args.Contains("--connect") ? WorldMode.Client : WorldMode.SinglePlayer;
        string root = Path.GetFullPath(Arg("--root", Path.Combine(AppContext.BaseDirectory, "game")));

        // Order matters here. Initialize sets the root that Paths.PluginPath lives under, and the
        // DLLs are copied there before Start so the Chainloader finds them. The copy overwrites,
        // so a rerun replaces the earlier copies.
        EngineLoop.Reset();
        Chainloader.Initialize(root);
        foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugins"), "*.dll"))
            File.Copy(dll, Path.Combine(Paths.PluginPath, Path.GetFileName(dll)), true);
        Chainloader.Start();
        // Subscribed before Boot, so HUD messages raised while the world boots are printed too.
        MessageHud.MessageShown += (type, text) => Console.WriteLine("[hud " + type + "] " + text);
        string name = Arg("--name", "Admin"), id = Arg("--id", "Steam_76561198000000001");
        GameWorld.Boot(mode, root, name, id);
        if (mode == WorldMode.ListenHost || mode == WorldMode.DedicatedServer)
            ZNet.instance.gameObject.AddComponent<ZNetListener>().Listen(int.Parse(Arg("--port", "2456")));
        if (mode == WorldMode.Client)
        {
            string[] hostPort = Arg("--connect", "").Split(':');
            ZNet.instance.ConnectToServer(TcpSocket.Connect(hostPort[0], int.Parse(hostPort[1]), id, name));
        }
        Console.WriteLine("world up: " + mode + ", root " + root);

        // A blocking ReadLine here doesn't stall frames. CompleteAdding at end of input lets the
        // loop see IsCompleted, and IsBackground keeps this thread from holding the process open
        // once Main returns.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Lines.Add(line);
            Lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Takes commands only while no wait or screen is pending, and takes as many as are
            // queued before the next frame.
            while (_waitFrames == 0 && !_printScreen && Lines.TryTake(out string line))
            {
                if (!Run(line.Trim())) return Stop();
            }
            // IsCompleted is true only after end of input and once the queue is empty, so every
            // command already read has run before this stop.
            if (_waitFrames == 0 && !_printScreen && Lines.IsCompleted) return Stop();
            EngineLoop.RunFrame();
            if (_waitFrames > 0) _waitFrames--;
            if (_printScreen)
            {
                _printScreen = false;
                Console.WriteLine("---- screen ----\n" + EngineLoop.Screen + "\n----------------");
            }
            // Each frame's due time is FrameSeconds × 1000 × frameCount. If FrameSeconds is 1/30
            // and frameCount is 90, it is due at 3000 ms; at 2980 ms elapsed the loop sleeps 20
            // ms. A late frame doesn't sleep, so the loop catches up.
            long due = (long)(EngineLoop.FrameSeconds * 1000f * Time.frameCount);
            if (due > clock.ElapsedMilliseconds) Thread.Sleep((int)(due - clock.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Shared by "quit" and end of input, and both return exit code 0.
    /// </summary>
    private static int Stop()
    {
        if (Chainloader.ManagerObject != null) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        GameWorld.Shutdown();
        Console.WriteLine("bye");
        return 0;
    }

    // One command; false ends the program.
    private static bool Run(string line)
    {
        // Splits into at most two parts. "click Save game 2" gives "click" and "Save game 2".
        string[] w = line.Split(new[] { ' ' }, 2);
        string rest = w.Length > 1 ? w[1] : "";
        try
        {
            switch (w[0])
            {
                case "": break;
                case "quit": return false;
                case "wait": _waitFrames = int.Parse(rest); break;
                case "key": EngineLoop.PressKey(Key(rest)); break;
                case "hold": EngineLoop.HoldKey(Key(rest)); break;
                case "release": EngineLoop.ReleaseKey(Key(rest)); break;
                case "mouse":
                    string[] xy = rest.Split(' ');
                    EngineLoop.MoveMouse(float.Parse(xy[0]), float.Parse(xy[1]));
                    break;
                case "click":
                    // click TEXT [N]; "quoted text" keeps a trailing number as part of the text.
                    string text = rest;
                    int n = 1;
                    // Quoted: `"Slot 2"` gives text Slot 2 and n 1, and `"Slot" 3` gives Slot and
                    // 3. A missing or unparsable number after the quote becomes 0, then 1.
                    // Unquoted: `Slot 2` gives Slot and 2.
                    if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0)
                    {
                        int end = rest.IndexOf('"', 1);
                        text = rest.Substring(1, end - 1);
                        int.TryParse(rest.Substring(end + 1).Trim(), out n);
                        n = Math.Max(1, n);
                    }
                    else if (rest.LastIndexOf(' ') > 0 && int.TryParse(rest.Substring(rest.LastIndexOf(' ') + 1), out int nth))
                    {
                        text = rest.Substring(0, rest.LastIndexOf(' '));
                        n = nth;
                    }
                    EngineLoop.Click(text, n);
                    break;
                case "type":
                    // The first word is the number and the rest, spaces included, is the text.
                    // With no text, "" is typed.
                    string[] nt = rest.Split(new[] { ' ' }, 2);
                    EngineLoop.Type(int.Parse(nt[0]), nt.Length > 1 ? nt[1] : "");
                    break;
                case "screen": _printScreen = true; break;
                case "state": Console.WriteLine("---- state ----\n" + WorldState.Describe() + "\n---------------"); break;
                case "config":
                    // Reads SECTION KEY VALUE. The value keeps its spaces and is "" when missing.
                    // Without a key, skv[1] throws IndexOutOfRangeException, which is reported
                    // below as a bad command.
                    string[] skv = rest.Split(new[] { ' ' }, 3);
                    BepInEx.Configuration.ConfigEntryBase entry = null;
                    // The first plugin whose config holds that section and key is used.
                    // KeyNotFoundException from the indexer just moves on to the next plugin.
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                    {
                        try { entry = info.Instance.Config[skv[0], skv[1]]; break; }
                        catch (System.Collections.Generic.KeyNotFoundException) { }
                    }
                    if (entry == null) Console.WriteLine("no setting " + skv[0] + "." + skv[1]);
                    else entry.SetSerializedValue(skv.Length > 2 ? skv[2] : "");
                    break;
                case "say": Chat.instance.SendText(Talker.Type.Normal, rest); break;
                case "shout": Chat.instance.SendText(Talker.Type.Shout, rest); break;
                case "hover":
                    // Needs an exact, case-sensitive name match, and the first player found wins.
                    Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == rest);
                    Console.WriteLine(p == null ? "no player " + rest : "hover: " + p.GetHoverName());
                    break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("bad command '" + line + "': " + e.Message);
        }
        return true;
    }

    /// <summary>
    /// The enum name is matched without regard to case, for example "escape" gives KeyCode.Escape.
    /// An unknown name throws ArgumentException, which Run reports.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
}
