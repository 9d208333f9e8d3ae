using System;

namespace ZalraRia.Barter.Host;

/// <summary>Runs the host example: one typed action a line, the screen's answer after each.</summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var host = new BarterHost(args.Length > 0 ? args[0] : "host-data");
        host.Start();
        Console.WriteLine(host.Do("help"));
        for (string line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            Console.Write(host.Do(line));
        host.Stop();
    }
}
