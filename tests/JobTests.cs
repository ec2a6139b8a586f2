/*
 * Drives both plugins through World as the example loads them, and checks each command's visible
 * result: positions, ZDO fields, log lines, sent RPCs and which gamepad buttons the game still
 * sees. Each test builds its world with Load, adds creatures, runs frames, and lets the using
 * declaration destroy the plugins at the end. Console output, including the plugins' log lines, is
 * captured in Log for the assertions.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Zenberen.FollowerCommands;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job, through the plugins as the example loads them.
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test reads only its own output.
    /// </summary>
    internal readonly StringWriter Log = new StringWriter();

    public JobTests()
    {
        Console.SetOut(Log);
    }

    // As the example: Ragnar, the local player at the origin, on a listen server or a client, the plugins loaded.
    internal static World Load(bool isServer, out Player ragnar)
    {
        var world = new World(isServer);
        ragnar = world.AddPlayer("Ragnar", Vector3.zero);
        Player.m_localPlayer = ragnar;
        world.LoadPlugins();
        return world;
    }

    internal static float Distance(Component a, Vector3 b) => (a.transform.position - b).magnitude;

    [Fact]
    public void LoadBindsTheKeysAndPatchesUntilUnload()
    {
        using var world = Load(true, out _);
        // Binding the same section and key again returns the plugin's own entry, so this reads the
        // shortcut it bound and ignores the default given here.
        Assert.Equal(KeyCode.H, world.Recall.Config.Bind("General", "RecallShortcut", default(KeyboardShortcut), "").Value.MainKey);
        Assert.Equal(KeyCode.G, world.Advance.Config.Bind("General", "AdvanceKey", default(KeyboardShortcut), "").Value.MainKey);
        Assert.Contains("[Info   :Follower Recall] Follower Recall 1.0.1 loaded", Log.ToString());
        Assert.Contains("[Info   :Follower Advance] Follower Advance 1.0.1 loaded", Log.ToString());
        world.Frame("LT+X");
        Assert.False(ZInput.GetButton("JoyButtonX"));
        Assert.True(Harmony.HasAnyPatches("zenberen.followercommands.advance"));
        // No frame runs after Dispose, so ZInput still holds X; that it now reads as held shows
        // the hiding ended with the plugins. The using scope calls Dispose again, but both fields
        // are null by then.
        world.Dispose();
        Assert.True(ZInput.GetButton("JoyButtonX"));
        Assert.False(Harmony.HasAnyPatches("zenberen.followercommands.recall"));
        Assert.False(Harmony.HasAnyPatches("zenberen.followercommands.advance"));
    }

    [Fact]
    public void HostRecallsItsTamedFollowersLoadedOrNot()
    {
        using var world = Load(true, out var ragnar);
        var near = world.AddCreature("Wolf", new Vector3(12f, 0f, 9f), ragnar, true);
        var far = world.AddCreature("Wolf", new Vector3(400f, 0f, -250f), ragnar, true);
        var unloaded = world.AddUnloaded("Wolf", new Vector3(-1200f, 0f, 900f), "Ragnar");
        var bjorn = world.AddPlayer("Bjorn", new Vector3(60f, 0f, 0f));
        var lox = world.AddCreature("Lox", new Vector3(62f, 0f, 2f), bjorn, true);
        var boar = world.AddCreature("Boar", new Vector3(-35f, 0f, -20f), ragnar, false);
        // The ZDO's values and the read defaults both differ from the expected ones, so these
        // asserts pass only if the recall wrote zero velocity and cleared patrol.
        unloaded.Set(ZDOVars.s_velHash, Vector3.up);
        unloaded.Set(ZDOVars.s_patrol, true);

        world.Frame("H");

        Assert.Contains("[Info   :Follower Recall] Recalled 3 tamed followers for Ragnar", Log.ToString());
        Assert.True(Distance(near, Vector3.zero) <= 3f && Distance(far, Vector3.zero) <= 3f);
        Assert.True(unloaded.GetPosition().magnitude <= 3f);
        Assert.Equal(Vector3.zero, unloaded.GetVec3(ZDOVars.s_velHash, Vector3.up));
        Assert.False(unloaded.GetBool(ZDOVars.s_patrol, true));
        Assert.Equal("Ragnar", unloaded.GetString(ZDOVars.s_follow));
        Assert.Equal(new Vector3(62f, 0f, 2f), lox.transform.position);
        // The untamed boar still runs toward Ragnar: from about 40.3 m it covers 3.5 m in the
        // frame, ending near 36.8 m.
        Assert.True(Distance(boar, Vector3.zero) > 30f);
    }

    [Fact]
    public void ServerResolvesAClientsRequest()
    {
        using var world = Load(true, out _);
        var bjorn = world.AddPlayer("Bjorn", new Vector3(50f, 0f, 0f));
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2L, m_characterID = bjorn.GetZDOID() });
        var wolf = world.AddCreature("Wolf", new Vector3(80f, 0f, 0f), bjorn, true);
        var unloaded = world.AddUnloaded("Wolf", new Vector3(500f, 0f, 0f), "Bjorn");
        world.Frame("");
        // Both destinations lie 1 m from Bjorn at (50, 0, 0).
        var points = new[] { new Vector3(51f, 0f, 0f), new Vector3(50f, 0f, 1f) }.ToList();

        // Only the loaded wolf is listed, yet the unloaded one is moved as well and takes the
        // second point.
        ZRoutedRpc.instance.HandleRoutedRPC(2L, FollowerRecallPlugin.RequestRpc,
            FollowerRecallPlugin.EncodeRequest(bjorn.GetZDOID(), bjorn.transform.position, points, new[] { wolf.GetZDOID() }.ToList()));

        Assert.Equal(new Vector3(51f, 0f, 0f), wolf.transform.position);
        Assert.Equal(new Vector3(50f, 0f, 1f), unloaded.GetPosition());
        Assert.Equal(2L, unloaded.GetOwner());
        Assert.Equal(2L, ZDOMan.instance.GetZDO(wolf.GetZDOID()).GetOwner());
        var sent = ZRoutedRpc.instance.m_sent;
        // m_sent keeps each routed call in order: the apply to everybody, then the result for peer
        // 2 with the count 2.
        Assert.Equal((ZRoutedRpc.Everybody, FollowerRecallPlugin.ApplyRpc), (sent[0].target, sent[0].method));
        Assert.Equal((2L, FollowerRecallPlugin.ResultRpc, (object)2), (sent[1].target, sent[1].method, sent[1].parameters[0]));
    }

    [Fact]
    public void ClientAsksTheServerAndAppliesItsAnswer()
    {
        using var world = Load(false, out var ragnar);
        var wolf = world.AddCreature("Wolf", new Vector3(12f, 0f, 9f), ragnar, true);

        world.Frame("H");
        var request = ZRoutedRpc.instance.m_sent.Single();
        Assert.Equal((1L, FollowerRecallPlugin.RequestRpc), (request.target, request.method));
        Assert.Contains(wolf.GetZDOID(), FollowerRecallPlugin.DecodeRequest((ZPackage)request.parameters[0]).Loaded);

        ZRoutedRpc.instance.HandleRoutedRPC(1L, FollowerRecallPlugin.ApplyRpc, Apply(1, wolf.GetZDOID(), ragnar.GetZDOID(), new Vector3(1f, 0.1f, 1f)));
        ZRoutedRpc.instance.HandleRoutedRPC(1L, FollowerRecallPlugin.ResultRpc, 1);
        world.Frame("");
        // The wolf stays exactly there because it is about 1.42 m from Ragnar, under the 3 m at
        // which the stub AI stops.
        Assert.Equal(new Vector3(1f, 0.1f, 1f), wolf.transform.position);
        // The frame after H and these 18 bring 9.5 s after the request, past the 8.5 s by which
        // RuleTests sees a timeout.
        for (var i = 0; i < 18; i++) world.Frame("");
        Assert.DoesNotContain("timed out", Log.ToString());
    }

    /// <summary>
    /// The count is written as given, so a caller can claim more entries than follow.
    /// </summary>
    internal static ZPackage Apply(int count, ZDOID id, ZDOID player, Vector3 destination)
    {
        var package = new ZPackage();
        package.Write(count);
        package.Write(id);
        package.Write(player);
        package.Write(destination);
        return package;
    }

    [Fact]
    public void RecalledFollowerDoesNotFightFor5Seconds()
    {
        using var world = Load(true, out var ragnar);
        // The boar is about 14.1 m from the wolf, inside the stub AI's 20 m, so the first frame
        // targets it.
        var wolf = world.AddCreature("Wolf", new Vector3(2f, 0f, 2f), ragnar, true);
        var boar = world.AddCreature("Boar", new Vector3(12f, 0f, 12f), null, false);
        var ai = wolf.GetComponent<MonsterAI>();
        world.Frame("");
        Assert.Same(boar, ai.GetTargetCreature());

        // The target stays empty for ten frames, through 4.5 s after the recall frame, and the
        // boar is taken again on the frame at 5 s.
        world.Frame("H");
        for (var i = 0; i < 10; i++)
        {
            Assert.Null(ai.GetTargetCreature());
            world.Frame("");
        }
        Assert.Same(boar, ai.GetTargetCreature());
    }

    [Fact]
    public void AdvanceMovesFollowersAlongTheLookDirectionFor3Seconds()
    {
        using var world = Load(true, out var ragnar);
        ragnar.m_lookDir = new Vector3(1f, 0f, 0f);
        var wolf = world.AddCreature("Wolf", new Vector3(0f, 0f, 2f), ragnar, true);

        world.Frame("G");
        // 3.5 m is one frame at the stub's running speed, 7 m/s for 0.5 s; six frames (3 s) give
        // 21 m.
        Assert.Equal(new Vector3(3.5f, 0f, 2f), wolf.transform.position);
        for (var i = 0; i < 5; i++) world.Frame("");
        Assert.Equal(new Vector3(21f, 0f, 2f), wolf.transform.position);
        world.Frame("");
        // The seventh frame runs the wolf, now 21.1 m from Ragnar, back toward him.
        Assert.True(wolf.transform.position.x < 21f);
    }

    [Fact]
    public void GamepadCombinationsCommandOnceAndHideTheirButtons()
    {
        using var world = Load(true, out var ragnar);
        var wolf = world.AddCreature("Wolf", new Vector3(0f, 0f, 2f), ragnar, true);

        world.Frame("LT+X+B");
        // The default look direction is (0, 0, 1), so one running frame adds 3.5 m to z; B,
        // outside both combinations, stays visible.
        Assert.Equal(new Vector3(0f, 0f, 5.5f), wolf.transform.position);
        Assert.False(ZInput.GetButton("JoyButtonX") || ZInput.GetButtonDown("JoyButtonX") || ZInput.GetButton("JoyLTrigger"));
        Assert.True(ZInput.GetButton("JoyButtonB"));
        world.Frame("");
        Assert.False(ZInput.GetButtonUp("JoyButtonX"));

        world.Frame("LT+A");
        Assert.True(Distance(wolf, Vector3.zero) <= 3f);
        Assert.False(ZInput.GetButton("JoyButtonA"));
        Assert.Contains("Recalled 1 tamed followers", Log.ToString());
    }
}
