using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

// The host's part: plays the Unity engine (and the machines' OS) for the three builds of the game.
// Each build runs as its own process would: in its own AssemblyLoadContext, with its own copy of the engine, the
// libraries and the game (so statics, scenes and singletons are per build); the builds meet only over ports of this
// machine (127.0.0.1), through the MasterServerToolkit and Netcode stand-ins. Frames run in lockstep on simulated clocks.
public static class Host
{
    private const float Dt = 0.02f;
    private static readonly List<(string Name, Func<float, int> Step)> _builds = new List<(string, Func<float, int>)>();
    internal static string Current = "host";
    private static float _time;

    public static int Main(string[] args)
    {
        var which = args.Length > 0 ? args[0] : "all";
        if (which != "all" && which != "master" && which != "server" && which != "client")
        {
            Console.Error.WriteLine("usage: example [master|server|client]");
            return 2;
        }
        Console.SetOut(new Tagged(Console.Out));
        if (which == "all" || which == "master") Launch("master", new string[0]);
        if (which == "all") Launch("spawner", new[] { "-mstMasterIp", "127.0.0.1" });
        if (which == "server") Launch("server", new[] { "-mstMasterIp", "127.0.0.1", "-mstRoomMode", "MIVOBEX" });
        if (which == "all" || which == "client") Launch("client", new string[0]);
        var seconds = which == "all" ? 60f : 12f;
        var done = false;
        for (; _time < seconds && !done && _builds.Count > 0; _time += Dt)
            foreach (var b in _builds.ToArray())
            {
                Current = b.Name;
                var state = b.Step(Dt);
                done |= state == 1;
                if (state == 2)
                {
                    Console.WriteLine("quit (Application.Quit); its process ends");
                    _builds.Remove(b);
                }
                Current = "host";
            }
        Console.WriteLine(done ? "The player's quick play spawned its player, set up on the client; stopping."
            : _builds.Count == 0 ? "Every build has quit; stopping." : $"Ran {seconds} s of frames; stopping.");
        Console.Out.Flush();
        return 0;
    }

    // Starts a build (a process) with its command line; the spawner's build launches game servers through it.
    public static void Launch(string name, string[] commandLine)
    {
        var context = new BuildContext(name);
        var start = context.LoadFromAssemblyName(typeof(Host).Assembly.GetName()).GetType("Builds").GetMethod("Start");
        var outer = Current;
        Current = name;
        Console.WriteLine("started with: " + string.Join(" ", commandLine));
        var step = (Func<float, int>)start.Invoke(null, new object[] { name, commandLine, (Action<string, string[]>)Launch });
        Current = outer;
        _builds.Add((name, step));
    }

    private sealed class BuildContext : AssemblyLoadContext
    {
        public BuildContext(string name) : base(name) { }

        protected override Assembly Load(AssemblyName name)
        {
            // The runtime, the patching library (Harmony: its generated code binds to the host's copy) and the services' side
            // (Cloud: one Xsolla and one Unity Gaming Services that every build reaches) are the host's.
            var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) && !name.Name.StartsWith("System") && name.Name != "0Harmony" && name.Name != "Cloud" ? LoadFromAssemblyPath(path) : null;
        }
    }

    // Each line says which build wrote it.
    private sealed class Tagged : TextWriter
    {
        private readonly TextWriter _out;
        private bool _lineStart = true;
        public Tagged(TextWriter output) => _out = output;
        public override Encoding Encoding => _out.Encoding;

        public override void Write(char value)
        {
            if (_lineStart && value != '\n') _out.Write($"{_time,6:0.00} {Current,-8}| ");
            _lineStart = value == '\n';
            _out.Write(value);
        }

        public override void Flush() => _out.Flush();
    }
}
