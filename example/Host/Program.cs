using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Barter.Host;

/// <summary>
/// Runs the host example: one typed action a line, the screen's answer after each. Other mods that Barter
/// reacts to are loaded when named after the data folder (TradersExtended, EpicLoot).
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var mods = new Dictionary<string, Type> { ["TradersExtended"] = typeof(TradersExtended), ["EpicLoot"] = typeof(EpicLoot) };
        var host = new BarterHost(args.Length > 0 ? args[0] : "host-data", args.Skip(1).Select(name => mods[name]).ToArray());
        host.Start();
        Console.WriteLine(host.Do("help"));
        for (string line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            Console.Write(host.Do(line));
        host.Stop();
    }
}
