// The program's start: the host's part. Boots the engine stand-in with the game's assembly,
// runs frames until Application.Quit or the frame count given on the command line, and prints
// the game's log.
using System;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
        Application.logMessageReceived += (condition, stackTrace, type) =>
        {
            var line = type == LogType.Log ? condition : $"[{type}] {condition}";
            Console.WriteLine(line);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.WriteLine(stackTrace);
        };
        EngineDriver.Boot(Assembly.Load("Game"));
        int run = EngineDriver.Run(frames);
        Console.WriteLine($"ran {run} frames{(Application.isQuitRequested ? ", quit by the game" : "")}");
        return 0;
    }
}
