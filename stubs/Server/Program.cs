/*
 * The start, standing in for the game's dedicated server program: builds the server from
 * CONFIG.ini, loads IceCube.dll through the loader stand-in, creates the mode's bots, then runs
 * about 20 frames a second while it takes the lines typed on standard input. "!wait SECONDS" lets
 * the frames run before the next line; "!quit", or the end of the input, stops it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

if (args.Length != 1) {
    Console.WriteLine("usage: dotnet run --project stubs/Server -- CONFIG.ini");
    return 1;
}
DedicatedServer.Start(Path.GetFullPath(args[0]));
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "IceCube.dll"));
DedicatedServer.CreateBots();

BlockingCollection<string> typed = new BlockingCollection<string>();
new Thread(() => {
    for (string line; (line = Console.ReadLine()) != null;)
        typed.Add(line);
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
double lastFrame = 0, waitUntil = 0;
while (true) {
    if (clock.Elapsed.TotalSeconds >= waitUntil && typed.TryTake(out string line)) {
        if (line == "!quit")
            return 0;
        if (line.StartsWith("!wait "))
            waitUntil = clock.Elapsed.TotalSeconds + double.Parse(line.Substring(6));
        else
            DedicatedServer.Type(line);
        continue;
    }
    if (typed.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
        return 0;
    Thread.Sleep(50);
    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - lastFrame));
    lastFrame = now;
}
