// Drives the plug-in as the loader and the game do: a fresh working folder (so a fresh
// BepInEx/config), Plugin created with its patches, the example's world, StartOfRound.Start, then
// chat, the terminal and frames. The plug-in's statics live as long as the process, so tests run one
// at a time, and Dispose lets the plug-in's loops forget the old world before the next test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SimpleBlackBox;
using SimpleBlackBox.Core;
using SimpleBlackBox.Features;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _home = Directory.GetCurrentDirectory();
    private int _read;
    protected readonly string Dir = Directory.CreateTempSubdirectory("sbb").FullName;
    protected string Files => Path.Combine(Dir, "BepInEx", "config", "SimpleBlackBox");

    protected PluginTest()
    {
        Directory.SetCurrentDirectory(Dir);
        Console.SetOut(_out);
        // The first test starts the clock at 0, where the analyzer's cooldown would still hold.
        if (Time.realtimeSinceStartup < 10f) Engine.Step(10f);
        Restart();
    }

    /// <summary>The game restarted in the same folder: config and files stay, the session does not.</summary>
    protected void Restart()
    {
        new Harmony("local.simpleblackbox").UnpatchAll("local.simpleblackbox");
        World.Build();
    }

    /// <summary>What was printed (chat, terminal, log) since the last call.</summary>
    protected string Said()
    {
        var all = _out.ToString();
        var news = all.Substring(_read);
        _read = all.Length;
        return news;
    }

    protected string Chat(string line, int playerId = 0)
    {
        World.Hud.AddTextToChatOnServer(line, playerId);
        return Said();
    }

    protected string Term(string sentence)
    {
        World.Terminal.terminalInUse = true;
        World.Terminal.OnSubmit(sentence);
        return Said();
    }

    protected string Play(float seconds, Action everyFrame = null)
    {
        for (var t = 0f; t < seconds; t += 1f / 60f)
        {
            everyFrame?.Invoke();
            Engine.Step(1f / 60f);
        }
        return Said();
    }

    /// <summary>Plays frames until the recorder has taken its next sample.</summary>
    protected string NextSample()
    {
        var buffer = BlackBoxRecorder.Buffer;
        var last = buffer.Count > 0 ? buffer[buffer.Count - 1].T : -1f;
        for (var i = 0; i < 30 && (buffer.Count == 0 || buffer[buffer.Count - 1].T == last); i++) Engine.Step(1f / 60f);
        return Said();
    }

    /// <summary>The driven cruiser leaves the ground at launchVelocity, flies airtime seconds
    /// 3.2 m up, and lands on its wheels.</summary>
    protected string Jump(float airtime, Vector3 launchVelocity, Action inFlight = null)
    {
        var v = World.Cruiser;
        var wheels = new[] { v.FrontLeftWheel, v.FrontRightWheel, v.BackLeftWheel, v.BackRightWheel };
        v.mainRigidbody.velocity = launchVelocity;
        foreach (var w in wheels) w.isGrounded = false;
        v.transform.position += new Vector3(0f, 3.2f, 0f);
        var flight = Play(airtime, () =>
        {
            v.transform.position += new Vector3(launchVelocity.x / 60f, 0f, 0f);
            inFlight?.Invoke();
        });
        v.transform.position = new Vector3(v.transform.position.x, 0.8f, 0f);
        foreach (var w in wheels) w.isGrounded = true;
        return flight + Play(0.1f);
    }

    protected static TMPro.TextMeshProUGUI HpCounter() =>
        UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "SimpleBB_HpCounter");

    /// <summary>The plug-in on another machine of the lobby tells the host it is there.</summary>
    protected static void Announce(ulong clientId) =>
        Send(Peer(clientId), SuiteAnnounce.Message, NetworkManager.ServerClientId, w => w.WriteValueSafe("local.simpleblackbox"));

    /// <summary>A second machine of the lobby, with its own NetworkManager.</summary>
    protected static NetworkManager Peer(ulong clientId, bool host = false)
    {
        var peer = new GameObject("Peer" + clientId).AddComponent<NetworkManager>();
        peer.IsListening = true;
        peer.IsServer = peer.IsHost = host;
        peer.LocalClientId = clientId;
        return peer;
    }

    protected static void Send(NetworkManager from, string message, ulong to, Action<FastBufferWriter> write)
    {
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        write(writer);
        from.CustomMessagingManager.SendNamedMessage(message, to, writer);
    }

    public void Dispose()
    {
        Engine.NewScene();
        ModConfig.Enabled.Value = true;
        Engine.Step(0.2f);
        Engine.Step(30f);
        ModConfig.Enabled.Value = false;
        ((List<Sample>)BlackBoxRecorder.Buffer).Clear();
        ((List<BoxEvent>)BlackBoxRecorder.Events).Clear();
        BlackBoxRecorder.IncidentsThisSession = 0;
        TestShield.GodMode = TestShield.CruiserInvuln = false;
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(_home);
        Directory.Delete(Dir, true);
    }
}
