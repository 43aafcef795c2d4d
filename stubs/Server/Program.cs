// Stand-in for the plug-in's backend: the console program.
//   mono Server.exe --port PORT [--developer STEAMID]... [--time-scale X]
using System;
using System.Globalization;
using System.Threading;

namespace LCF.Server;

public static class Program
{
    public static int Main(string[] args)
    {
        var server = new LcfServer();
        int port = 2897;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--developer": server.Developers.Add(args[i + 1]); break;
                case "--time-scale": server.TimeScale = double.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }
        server.Start(port);
        Console.WriteLine($"LCF stand-in server on ws://127.0.0.1:{port}/ws (HTTP on the same port). Ctrl+C stops it.");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        server.Stop();
        return 0;
    }
}
