// The start: does the mod loader's and the game's part, then runs frames and reads commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        // --id must be all digits, because ulong.Parse at boot throws otherwise.
        string server = "ws://127.0.0.1:2897/ws", name = "Player", id = "76561190000000001", config = null;
        // Options come in flag and value pairs: a lone trailing argument is ignored, and an
        // unknown flag prints the usage and exits with 2 before anything boots.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--server": server = args[i + 1]; break;
                case "--name": name = args[i + 1]; break;
                case "--id": id = args[i + 1]; break;
                case "--config": config = args[i + 1]; break;
                default: Console.Error.WriteLine("usage: example.exe --server URL --name NAME --id STEAMID [--config DIR]"); return 2;
            }
        }
        World.Boot(config ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config"), server, name, ulong.Parse(id));

        var commands = new BlockingCollection<string>();
        // A background thread, so a ReadLine still blocked at exit cannot keep the process alive.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Add(line);
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        while (!Application.QuitRequested)
        {
            // TryTake never waits, so frames keep running with no input, and at most one command
            // runs per pass.
            if (commands.TryTake(out string command))
            {
                var (output, quit) = World.Command(command, Frames);
                if (output.Length > 0) Console.WriteLine(output);
                if (quit) break;
            }
            Frames(1f / 60f);
        }
        return 0;

        void Frames(float seconds)
        {
            // The small margin stops float rounding from adding a step: "wait 1" runs 60 steps,
            // not 61.
            for (float t = 0; t < seconds - 0.0001f; t += 1f / 60f)
            {
                HostLoop.Step();
                // Frame N is due at N × 1000/60 ms (frame 120 at 2000 ms). When ahead it sleeps
                // the difference, at most 50 ms; when behind it does not sleep, so steps run back
                // to back until caught up.
                long due = (long)(Time.frameCount * 1000f / 60f) - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)Math.Min(due, 50));
            }
        }
    }
}
