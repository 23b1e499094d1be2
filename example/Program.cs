// The start: builds the world, then plays 60 frames a second. Each line on standard input goes to
// chat as the local player types it, or, when it begins with "terminal ", is typed on the terminal.
// When input ends it plays three seconds more and exits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

World.Build();
var lines = new ConcurrentQueue<string>();
var inputEnded = false;
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line);
    inputEnded = true;
}) { IsBackground = true }.Start();

const float Frame = 1f / 60f;
var clock = Stopwatch.StartNew();
double? endAt = null;
for (long frame = 1; endAt == null || clock.Elapsed.TotalSeconds < endAt; frame++)
{
    while (lines.TryDequeue(out var line))
    {
        if (line.StartsWith("terminal "))
        {
            World.Terminal.terminalInUse = true;
            World.Terminal.OnSubmit(line.Substring("terminal ".Length));
        }
        else World.Hud.AddTextToChatOnServer(line, (int)World.Local.playerClientId);
    }
    if (inputEnded && lines.IsEmpty) endAt ??= clock.Elapsed.TotalSeconds + 3;
    Engine.Step(Frame);
    var wait = frame * Frame - clock.Elapsed.TotalSeconds;
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
}
