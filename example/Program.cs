// The start: boots the stand-in game, loads TorvoNex.Plugin as BepInEx would, then runs frames
// in real time (60 a second) and hands each line typed on standard input to the game's console.
// `quit`, `@quit` in the autoexec file, or the end of input ends it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

const float Step = 1f / 60f;

StandIn.Game.Boot();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<TorvoNex.Plugin>();

var lines = new BlockingCollection<string>();
new Thread(() => {
    string line;
    while ((line = Console.ReadLine()) != null)
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
long frame = 0;
while (!StandIn.Engine.QuitRequested && !lines.IsCompleted) {
    StandIn.Engine.Step(Step);
    if (lines.TryTake(out string typed) && typed.Trim().Length > 0)
        RoR2.Console.instance.SubmitCmd(null, typed);
    frame++;
    int wait = (int)(frame * Step * 1000 - clock.ElapsedMilliseconds);
    if (wait > 0)
        Thread.Sleep(wait);
}
