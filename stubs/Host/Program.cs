// The start: a short console program standing in for what the game and the BepInEx 5 loader do at launch, written for
// HeimToolz. It lays out a BepInEx folder, lets the chainloader stand-in load HeimToolz.dll from BepInEx/plugins, starts
// the game's main menu object, runs frames for the given time and prints the BepInEx log and the config sections.
// Usage: dotnet run --project stubs/Host [-- seconds [gameRoot]]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 3f;
        string gameRoot = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "HeimToolzHost"));
        if (Directory.Exists(Path.Combine(gameRoot, "BepInEx"))) Directory.Delete(Path.Combine(gameRoot, "BepInEx"), true);

        BepInEx.Logging.Logger.Listeners.Clear();
        Chainloader.Initialize(gameRoot);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "HeimToolz.dll"), Path.Combine(BepInEx.Paths.PluginPath, "HeimToolz.dll"));
        Chainloader.Start();

        new GameObject("_GameMain").AddComponent<FejdStartup>();
        const float frame = 0.02f;
        for (float t = 0f; t < seconds; t += frame) EngineLoop.RunFrame(frame);

        string log = Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");
        Console.WriteLine("=== " + log);
        Console.Write(File.ReadAllText(log));
        string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "HeimToolz.Valheim.cfg");
        Console.WriteLine("=== " + cfg + " sections:");
        foreach (string line in File.ReadLines(cfg).Where(l => l.StartsWith("["))) Console.WriteLine(line);
        return 0;
    }
}
