// The start: plays the part of BepInEx and of Valheim for the two plugins, and no more. It builds a small world on
// the stand-ins of stubs/, loads Follower Recall and then Follower Advance, runs one frame per line of standard
// input (H, G, LT+A, LT+X, or an empty line for a frame with no input) and prints where every creature stands.
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenberen.FollowerCommands;

public static class Program
{
    public static void Main()
    {
        using (var world = new World(true))
        {
            var player = world.AddPlayer("Ragnar", Vector3.zero);
            Player.m_localPlayer = player;
            world.AddCreature("Wolf (near)", new Vector3(12f, 0f, 9f), player, true);
            world.AddCreature("Wolf (far)", new Vector3(400f, 0f, -250f), player, true);
            world.AddUnloaded("Wolf (unloaded)", new Vector3(-1200f, 0f, 900f), "Ragnar");
            world.AddCreature("Lox (Bjorn's)", new Vector3(62f, 0f, 2f), world.AddPlayer("Bjorn", new Vector3(60f, 0f, 0f)), true);
            world.AddCreature("Boar (wild)", new Vector3(-35f, 0f, -20f), null, false);
            world.LoadPlugins();
            world.Print();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                world.Frame(line.Trim().ToUpperInvariant());
                world.Print();
            }
        }
    }
}

// The game's side: the network, the scene, the creatures and the frames; disposing it destroys the plugins as the
// game does at exit.
public sealed class World : IDisposable
{
    public const float FrameSeconds = 0.5f;
    private static readonly Dictionary<string, string> Pad = new Dictionary<string, string>
    {
        { "LT", "<Gamepad>/leftTrigger" }, { "X", "<Gamepad>/buttonWest" }, { "A", "<Gamepad>/buttonSouth" }, { "B", "<Gamepad>/buttonEast" },
    };
    private readonly List<(string name, ZDO zdo)> creatures = new List<(string, ZDO)>();
    public FollowerRecallPlugin Recall;
    public FollowerAdvancePlugin Advance;

    // A server (uid 1) or a client (uid 2) of the server peer 1.
    public World(bool isServer)
    {
        Time.unscaledTime = 0f;
        Time.frameCount = 0;
        Input.keysDown.Clear();
        Character.GetAllCharacters().Clear();
        Player.m_localPlayer = null;
        new ZNet(isServer ? 1L : 2L, isServer);
        if (!isServer) ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 1L, m_server = true });
        new ZDOMan();
        new ZNetScene();
        new ZRoutedRpc();
        new ZInput();
        new Hud();
    }

    public Player AddPlayer(string name, Vector3 position)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position);
        zdo.Set(ZDOVars.s_playerName, name);
        return ZNetScene.instance.CreateObject(name, zdo).AddComponent<Player>();
    }

    public Character AddCreature(string name, Vector3 position, Player follows, bool tamed)
    {
        var zdo = AddUnloaded(name, position, follows == null ? "" : follows.name);
        zdo.Set(ZDOVars.s_tamed, tamed);
        var gameObject = ZNetScene.instance.CreateObject(name, zdo);
        var character = gameObject.AddComponent<Character>();
        gameObject.AddComponent<MonsterAI>().SetFollowTarget(follows == null ? null : follows.gameObject);
        gameObject.AddComponent<Tameable>();
        gameObject.AddComponent<Rigidbody>();
        gameObject.AddComponent<ZSyncTransform>();
        return character;
    }

    // A tamed creature that is not loaded here: only its ZDO, with the name of the player it follows.
    public ZDO AddUnloaded(string name, Vector3 position, string follows)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position);
        zdo.Set(ZDOVars.s_tamed, true);
        zdo.Set(ZDOVars.s_follow, follows);
        creatures.Add((name, zdo));
        return zdo;
    }

    // As BepInEx does: each plugin on its own object, Recall first, as Advance depends on it.
    public void LoadPlugins()
    {
        Recall = new GameObject("BepInEx " + FollowerRecallPlugin.PluginGuid).AddComponent<FollowerRecallPlugin>();
        Advance = new GameObject("BepInEx " + FollowerAdvancePlugin.PluginGuid).AddComponent<FollowerAdvancePlugin>();
    }

    public void Dispose()
    {
        if (Advance != null) GameObject.Destroy(Advance.gameObject);
        if (Recall != null) GameObject.Destroy(Recall.gameObject);
        Advance = null;
        Recall = null;
    }

    // One frame: the input, ZInput's update, the plugins' Update, then each creature's AI and movement.
    public void Frame(string input)
    {
        Time.frameCount++;
        Time.unscaledTime += FrameSeconds;
        Input.keysDown.Clear();
        ZInput.instance.m_heldPaths.Clear();
        foreach (var part in input.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Pad.TryGetValue(part, out var path)) ZInput.instance.m_heldPaths.Add(path);
            else if (Enum.TryParse(part, out KeyCode key)) Input.keysDown.Add(key);
        }
        ZInput.instance.InternalUpdate();
        if (Recall != null) Recall.gameObject.SendMessage("Update");
        if (Advance != null) Advance.gameObject.SendMessage("Update");
        foreach (var character in Character.GetAllCharacters().ToArray())
        {
            var ai = character.GetComponent<MonsterAI>();
            if (ai != null) ai.UpdateAI(FrameSeconds);
            character.CustomFixedUpdate(FrameSeconds);
        }
    }

    public void Print()
    {
        Console.WriteLine("frame " + Time.frameCount + " (" + Time.unscaledTime + " s):");
        foreach (var (name, zdo) in creatures)
        {
            var loaded = ZNetScene.instance.FindInstance(zdo.m_uid);
            var ai = loaded == null ? null : loaded.GetComponent<MonsterAI>();
            var follows = ai == null ? zdo.GetString(ZDOVars.s_follow) : ai.GetFollowTarget() == null ? "" : ai.GetFollowTarget().name;
            Console.WriteLine("  {0,-16} at {1}, follows {2}{3}", name, loaded == null ? zdo.GetPosition() : loaded.transform.position,
                follows == "" ? "nobody" : follows, loaded == null ? " (unloaded)" : "");
        }
    }
}
