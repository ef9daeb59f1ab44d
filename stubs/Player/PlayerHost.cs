// Stand-in for the Unity player: sets up the engine stand-in for one program (data folder, screen, batch mode),
// registers its scenes and placeholder assets, runs the RuntimeInitializeOnLoadMethod hooks in Unity's order around
// the first scene load, then runs the loop until Application.Quit, --frames N or Ctrl-C.
//
//   Player <program> [--frames N] [--data DIR] [--screen WxH] [-batchmode] [program arguments…]
//
// Environment.GetCommandLineArgs gives the program every argument (PlayerHost.Start sets it, so a test starting the
// Player in its own process passes arguments the same way). Tests call PlayerHost.Start and step frames themselves
// (UnityEngine.StandIn.Engine.Step…).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace RalteVio.Player
{
    /// <summary>One program the Player can start: its scenes and placeholders, its first scene, its assemblies.</summary>
    public interface IPlayerProgram
    {
        string FirstScene { get; }
        IEnumerable<Assembly> Assemblies { get; }
        /// <summary>Registers the scenes (Engine.RegisterScene) and placeholder assets the program's code expects.</summary>
        void Register(PlayerHost host);
    }

    public sealed class PlayerHost
    {
        public string Program { get; }
        public IPlayerProgram Definition { get; }
        public int Frames { get; private set; }
        public string DataFolder { get; private set; }
        public int ScreenWidth { get; private set; } = 1920;
        public int ScreenHeight { get; private set; } = 1080;
        public bool BatchMode { get; private set; }

        PlayerHost(string program, IPlayerProgram definition) { Program = program; Definition = definition; }

        /// <summary>Resets the engine, applies the Player's options, registers the program and loads its first scene
        /// (with the before/after-scene-load hooks). The loop is not started: call Run, or step frames.</summary>
        public static PlayerHost Start(string program, IReadOnlyList<string> args)
        {
            if (!Programs.Table.TryGetValue(program ?? "", out var make))
                throw new ArgumentException("Unknown program '" + program + "'. Known: " + string.Join(", ", Programs.Table.Keys));
            var host = new PlayerHost(program, make());
            args ??= Array.Empty<string>();
            host.ReadOptions(args);
            SetCommandLine(program, args);
            Engine.Reset();
            Engine.SetDataFolder(host.DataFolder, host.BatchMode);
            Engine.SetScreen(host.ScreenWidth, host.ScreenHeight);
            host.Definition.Register(host);
            host.RunHooks(RuntimeInitializeLoadType.SubsystemRegistration);
            host.RunHooks(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            host.RunHooks(RuntimeInitializeLoadType.BeforeSplashScreen);
            host.RunHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadScene(host.Definition.FirstScene);
            host.RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
            return host;
        }

        /// <summary>The loop at 60 frames a second until Application.Quit, the --frames count or the token; then the
        /// engine shuts down (OnApplicationQuit, objects destroyed). Returns the exit code given to Application.Quit.</summary>
        public int Run(CancellationToken token = default) => Engine.Run(Frames, token);

        void ReadOptions(IReadOnlyList<string> args)
        {
            for (int i = 0; i < args.Count; i++)
            {
                string next = i + 1 < args.Count ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--frames" when int.TryParse(next, NumberStyles.None, CultureInfo.InvariantCulture, out var n): Frames = n; i++; break;
                    case "--data" when next != null: DataFolder = next; i++; break;
                    case "--screen" when next != null:
                        var wh = next.Split('x', 'X');
                        if (wh.Length == 2 && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h) && w > 0 && h > 0) { ScreenWidth = w; ScreenHeight = h; }
                        i++;
                        break;
                    case "-batchmode": BatchMode = true; break;
                }
            }
            DataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RalteVio", Program);
        }

        // Environment.GetCommandLineArgs is what the Player was given, also when a test starts it in its own process.
        static void SetCommandLine(string program, IReadOnlyList<string> args)
        {
            var line = new List<string> { typeof(PlayerHost).Assembly.Location, program };
            line.AddRange(args);
            var field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null) field.SetValue(null, line.ToArray());
            else if (!Environment.GetCommandLineArgs().Skip(1).SequenceEqual(line.Skip(1))) Debug.LogWarning("[Player] the program will not see its arguments in Environment.GetCommandLineArgs");
        }

        void RunHooks(RuntimeInitializeLoadType when)
        {
            foreach (var asm in Definition.Assemblies)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != when || m.GetParameters().Length != 0) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Programs.Table.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: Player <program> [--frames N] [--data DIR] [--screen WxH] [-batchmode] [program arguments]");
                Console.Error.WriteLine("programs: " + string.Join(", ", Programs.Table.Keys));
                return 2;
            }
            var host = PlayerHost.Start(args[0], args.Skip(1).ToArray());
            ConsoleInput.Attach();
            PlayerWindow.Attach();
            using var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            return host.Run(cts.Token);
        }
    }
}
