/*
 * Checks one at a time the rules the plugins' commands rest on: request decoding bounds, which
 * saved ZDOs count as followers, the server's and client's refusals and warnings, the advance's
 * exclusions and end, CommandState's timing, ComboState's pulses and blocking, and which gamepad
 * paths are hidden. Some tests call the static helpers directly; the rest build a world through
 * JobTests.Load and drive it with frames and routed RPCs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Zenberen.FollowerCommands;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    private readonly StringWriter Log = new StringWriter();

    public RuleTests()
    {
        Console.SetOut(Log);
    }

    [Theory]
    [InlineData(64, 3f, 0, true)]
    [InlineData(0, 1f, 0, false)]
    [InlineData(65, 1f, 0, false)]
    [InlineData(1, 3.01f, 0, false)]
    [InlineData(1, 1f, 5, false)]
    public void DecodeRequestTakes1To64DestinationsWithin3MetresAndTheLoadedThatFollow(int destinations, float distance, int claimedLoaded, bool valid)
    {
        var package = FollowerRecallPlugin.EncodeRequest(new ZDOID(1L, 1U), Vector3.zero,
            Enumerable.Repeat(new Vector3(distance, 0f, 0f), destinations).ToList(), new List<ZDOID>());
        package.SetPos(package.Size() - 4);
        package.Write(claimedLoaded);
        // 64 points at exactly 3 m decode; 0 or 65 points, a point 3.01 m away, or that claim of
        // five each throw ArgumentException.
        if (valid) Assert.Equal(destinations, FollowerRecallPlugin.DecodeRequest(package).Points.Count);
        else Assert.Throws<ArgumentException>(() => FollowerRecallPlugin.DecodeRequest(package));
    }

    [Theory]
    [InlineData(true, false, "Ragnar", true)]
    [InlineData(true, true, "Ragnar", false)]
    [InlineData(false, false, "Ragnar", false)]
    [InlineData(true, false, "Bjorn", false)]
    public void SavedFollowersAreThePlayersLivingTamedCreatures(bool tamed, bool dead, string follows, bool expected)
    {
        // A ZDO made alone, outside ZDOMan, is enough for this check.
        var zdo = new ZDO();
        zdo.Set(ZDOVars.s_tamed, tamed);
        zdo.Set(ZDOVars.s_dead, dead);
        zdo.Set(ZDOVars.s_follow, follows);
        Assert.Equal(expected, FollowerRecallPlugin.IsSavedFollower(zdo, "Ragnar"));
    }

    [Fact]
    public void ServerIgnoresRequestsForAnotherPlayerTooSoonOrFromAfar()
    {
        using var world = JobTests.Load(true, out var ragnar);
        var bjorn = world.AddPlayer("Bjorn", new Vector3(50f, 0f, 0f));
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2L, m_characterID = bjorn.GetZDOID() });
        var wolf = world.AddUnloaded("Wolf", new Vector3(500f, 0f, 0f), "Bjorn");
        world.Frame("");
        // Sends, as peer 2, a request with one destination at the given origin and no loaded ids.
        void Request(ZDOID player, Vector3 origin) => ZRoutedRpc.instance.HandleRoutedRPC(2L, FollowerRecallPlugin.RequestRpc,
            FollowerRecallPlugin.EncodeRequest(player, origin, new List<Vector3> { origin }, new List<ZDOID>()));

        // Ragnar is not peer 2's character, so the wolf stays at 500 m; the request for Bjorn then
        // moves it.
        Request(ragnar.GetZDOID(), Vector3.zero);
        Assert.Equal(new Vector3(500f, 0f, 0f), wolf.GetPosition());
        Request(bjorn.GetZDOID(), new Vector3(50f, 0f, 0f));
        Assert.Equal(new Vector3(50f, 0f, 0f), wolf.GetPosition());
        wolf.SetPosition(new Vector3(500f, 0f, 0f));
        // A second request in the same frame leaves the reset wolf in place, and so does the one
        // after a frame from 10.1 m off Bjorn.
        Request(bjorn.GetZDOID(), new Vector3(50f, 0f, 0f));
        world.Frame("");
        Request(bjorn.GetZDOID(), new Vector3(60.1f, 0f, 0f));
        Assert.Equal(new Vector3(500f, 0f, 0f), wolf.GetPosition());
        // Only the one accepted request sent a result.
        Assert.Single(ZRoutedRpc.instance.m_sent, sent => sent.method == FollowerRecallPlugin.ResultRpc);
    }

    [Fact]
    public void ClientIgnoresForeignOrBadAppliesAndWarnsOnFailureOrSilence()
    {
        using var world = JobTests.Load(false, out var ragnar);
        // At 2 m from Ragnar the stub AI keeps the wolf still, so any move would come from an
        // apply.
        var wolf = world.AddCreature("Wolf", new Vector3(2f, 0f, 0f), ragnar, true);
        world.Frame("H");

        // Peer 3 is not the server, peer 1 here, so its apply is ignored; the server's apply
        // claims two entries while writing one.
        ZRoutedRpc.instance.HandleRoutedRPC(3L, FollowerRecallPlugin.ApplyRpc, JobTests.Apply(1, wolf.GetZDOID(), ragnar.GetZDOID(), Vector3.up));
        ZRoutedRpc.instance.HandleRoutedRPC(1L, FollowerRecallPlugin.ApplyRpc, JobTests.Apply(2, wolf.GetZDOID(), ragnar.GetZDOID(), Vector3.up));
        world.Frame("");
        Assert.Equal(new Vector3(2f, 0f, 0f), wolf.transform.position);
        Assert.Contains("[Warning:Follower Recall] Invalid recall synchronization: Invalid recall synchronization count.", Log.ToString());
        ZRoutedRpc.instance.HandleRoutedRPC(1L, FollowerRecallPlugin.ResultRpc, -1);
        Assert.Contains("[Warning:Follower Recall] Host reported a recall failure.", Log.ToString());

        // After this request, 16 frames (8 s) bring no timeout and the 17th, at 8.5 s, logs it.
        world.Frame("H");
        for (var i = 0; i < 16; i++) world.Frame("");
        Assert.DoesNotContain("timed out", Log.ToString());
        world.Frame("");
        Assert.Contains("[Warning:Follower Recall] Recall request timed out.", Log.ToString());
    }

    [Fact]
    public void AdvanceLeavesRiddenAndFightingFollowersAndStopsForRecallOrDeath()
    {
        using var world = JobTests.Load(true, out var ragnar);
        // The fighting wolf is 15 m from the boar, inside the stub AI's 20 m, so the first frame
        // targets it.
        var free = world.AddCreature("Wolf", new Vector3(0f, 0f, 2f), ragnar, true);
        var ridden = world.AddCreature("Wolf", new Vector3(2f, 0f, 0f), ragnar, true);
        ridden.GetComponent<Tameable>().m_haveRider = true;
        var fighting = world.AddCreature("Wolf", new Vector3(-30f, 0f, 0f), ragnar, true);
        world.AddCreature("Boar", new Vector3(-45f, 0f, 0f), null, false);
        world.Frame("");

        world.Frame("G");
        Assert.Equal(new Vector3(0f, 0f, 5.5f), free.transform.position);
        Assert.Equal(new Vector3(2f, 0f, 0f), ridden.transform.position);
        // The fighting wolf runs along x toward the boar, so an unchanged z shows it was not sent
        // along the look direction.
        Assert.Equal(0f, fighting.transform.position.z);

        // With H and G in one frame no advance starts and the free wolf is recalled.
        world.Frame("H+G");
        Assert.False(CommandState.IsAdvanceActive(Time.unscaledTime));
        Assert.True(JobTests.Distance(free, Vector3.zero) <= 3f);
        world.Frame("G");
        Assert.True(CommandState.IsAdvanceActive(Time.unscaledTime));
        // Ragnar's ZDO is marked dead, and the next frame ends the running advance.
        ZDOMan.instance.GetZDO(ragnar.GetZDOID()).Set(ZDOVars.s_dead, true);
        world.Frame("");
        Assert.False(CommandState.IsAdvanceActive(Time.unscaledTime));
    }

    [Fact]
    public void AdvanceIsRefusedInTheRecallsFrameAndEndsAfter3Seconds()
    {
        // CommandState is static, so the test clears what earlier tests left.
        CommandState.Reset();
        CommandState.Recall(7);
        Assert.False(CommandState.BeginAdvance(7, 10f));
        Assert.True(CommandState.BeginAdvance(8, 10f));
        Assert.True(CommandState.IsAdvanceActive(12.9f));
        // Begun at 10 s, the advance holds at 12.9 s and ends at 13 s.
        Assert.False(CommandState.IsAdvanceActive(13f));
        CommandState.BeginAdvance(9, 11f);
        CommandState.Reset();
        Assert.False(CommandState.IsAdvanceActive(11f));
    }

    [Fact]
    public void ComboPulsesOncePerPressAndBlocksUntilTheReleaseFrame()
    {
        var combo = new ComboState();
        // Frame 1 gives one advance, taken once; the same flags in frame 2 give none.
        combo.Sample(1, true, true, true, true, false);
        Assert.True(combo.TakeAdvance());
        combo.Sample(2, true, true, true, true, false);
        Assert.False(combo.TakeAdvance());
        // Blocking holds in frame 2 and in frame 3, where the third and fourth flags drop, and
        // ends in frame 4.
        Assert.True(combo.BlockAdvance(2));
        combo.Sample(3, true, true, false, false, false);
        Assert.True(combo.BlockAdvance(3));
        Assert.False(combo.BlockAdvance(4));

        // With all five flags set, neither command comes out.
        combo.Sample(5, true, true, true, true, true);
        Assert.False(combo.TakeAdvance() || combo.TakeRecall());
        combo.Sample(6, true, false, false, false, false);
        combo.Sample(7, true, false, true, false, true);
        Assert.False(combo.TakeRecall());
        // Frames 7 and 9 differ only in the second flag, set in frame 9 and in the frame before
        // it; only frame 9 gives a recall.
        combo.Sample(8, true, true, false, false, false);
        combo.Sample(9, true, true, true, false, true);
        Assert.True(combo.TakeRecall());
    }

    [Theory]
    [InlineData("<Gamepad>/buttonWest", true, false, false, true)]
    [InlineData("<Gamepad>/buttonWest", false, true, true, false)]
    [InlineData("<Gamepad>/buttonSouth", false, true, false, true)]
    [InlineData("<Gamepad>/leftTrigger", true, false, true, true)]
    [InlineData("<Gamepad>/leftTrigger", true, false, false, false)]
    [InlineData("<Gamepad>/buttonEast", true, true, true, false)]
    public void BlocksPathHidesOnlyTheHeldCombinationsButtons(string path, bool advance, bool recall, bool triggerHeld, bool expected)
    {
        // X is hidden for an advance but not a recall, A for a recall, the trigger only while
        // held, and B in no case.
        Assert.Equal(expected, ComboState.BlocksPath(path, advance, recall, triggerHeld));
    }
}
