/*
 * Pressing the advance key or the gamepad advance input sends the tamed creatures that follow the
 * local player moving in the direction the player is looking. Update validates the player and
 * input, opens an advance through CommandState, then claims network ownership of each qualifying
 * follower, wakes it and applies one move. A Harmony postfix on MonsterAI.UpdateAI reapplies that
 * move after each successful AI update while CommandState reports the advance as active. Both
 * paths share CommandState and the reflected BaseAI and MonsterAI methods, and any frame without a
 * usable local player resets that state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Zenberen.FollowerCommands
{
    [BepInPlugin(PluginGuid, "Follower Advance", "1.0.1")]
    [BepInDependency(FollowerRecallPlugin.PluginGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class FollowerAdvancePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zenberen.FollowerAdvance";
        /// <summary>
        /// Lets the static AfterAiUpdate reach this plugin's Logger; OnDestroy clears it only while
        /// it still points at this plugin.
        /// </summary>
        private static FollowerAdvancePlugin instance;
        private ConfigEntry<KeyboardShortcut> advanceKey;
        private Harmony harmony;
        /// <summary>
        /// Both reflected methods are looked up once, and Awake throws if either is null, so the
        /// plugin fails at load instead of on every creature.
        /// </summary>
        private static readonly MethodInfo MoveMethod = typeof(BaseAI).GetMethod(
            "MoveTowards", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
            new Type[] { typeof(Vector3), typeof(bool) }, null);
        private static readonly MethodInfo WakeMethod = typeof(MonsterAI).GetMethod(
            "Wakeup", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private void Awake()
        {
            instance = this;
            CommandState.Reset();
            advanceKey = Config.Bind("General", "AdvanceKey",
                new KeyboardShortcut(KeyCode.G), "Advance tamed creatures following you for 3 seconds.");
            if (MoveMethod == null || WakeMethod == null)
            {
                throw new MissingMethodException("Valheim advance movement API was not found.");
            }
            harmony = new Harmony("zenberen.followercommands.advance");
            harmony.PatchAll(typeof(FollowerAdvancePlugin).Assembly);
            Logger.LogInfo("Follower Advance 1.0.1 loaded (G or LT+X; 3 seconds).");
        }

        private void OnDestroy()
        {
            CommandState.Reset();
            if (harmony != null) { harmony.UnpatchSelf(); }
            if (instance == this) { instance = null; }
        }

        private void Update()
        {
            bool gamepadAdvance = NativeGamepad.ConsumeAdvance();
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || ZDOMan.instance == null || player.IsDead() ||
                player.IsTeleporting())
            {
                // Resetting here ends any running advance as soon as the player dies, teleports or
                // leaves the world.
                CommandState.Reset();
                return;
            }
            if (!advanceKey.Value.IsDown() && !gamepadAdvance) { return; }
            if (!NativeGamepad.CanTakeInput(player) ||
                !CommandState.BeginAdvance(Time.frameCount, Time.unscaledTime)) { return; }

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !character.IsTamed()) { continue; }
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (ai == null || ai.GetFollowTarget() != player.gameObject) { continue; }
                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable != null && tameable.HaveRider()) { continue; }
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                try
                {
                    // Ownership is claimed first because ApplyAdvance returns early unless the
                    // view reports IsOwner; the per-creature try keeps one failing follower from
                    // stopping the rest.
                    view.ClaimOwnership();
                    WakeMethod.Invoke(ai, null);
                    ApplyAdvance(ai, Time.unscaledTime);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Advance command failed for " + character.name + ": " + ex.GetBaseException());
                }
            }
        }

        internal static void ApplyAdvance(MonsterAI ai, float now)
        {
            // The filters repeat Update's checks because the postfix calls this for every
            // MonsterAI, including non-followers and creatures owned elsewhere.
            if (!CommandState.IsAdvanceActive(now) || ai == null) { return; }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                ai.GetFollowTarget() != player.gameObject) { return; }
            Character character = ai.GetComponent<Character>();
            ZNetView view = ai.GetComponent<ZNetView>();
            if (character == null || character.IsDead() || !character.IsTamed() ||
                view == null || !view.IsValid() || !view.IsOwner()) { return; }
            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null && tameable.HaveRider()) { return; }
            // Let Valheim own combat, aggro, terrain, landing and stop behavior.
            if (ai.GetTargetCreature() != null || ai.GetStaticTarget() != null) { return; }
            // The move is a direction, the player's look vector, rather than a destination, so
            // followers keep heading that way while the advance is active.
            MoveMethod.Invoke(ai, new object[] { player.GetLookDir(), true });
        }

        internal static void AfterAiUpdate(MonsterAI ai, bool updated)
        {
            // Only AI updates that returned true are extended with the advance move.
            if (!updated || !CommandState.IsAdvanceActive(Time.unscaledTime)) { return; }
            try { ApplyAdvance(ai, Time.unscaledTime); }
            catch (Exception ex)
            {
                // A failure here resets the whole advance for all followers, because it would
                // otherwise repeat on every AI update.
                CommandState.Reset();
                if (instance != null) { instance.Logger.LogError("Advance AI update failed: " + ex.GetBaseException()); }
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
    internal static class AdvanceAiPatch
    {
        private static void Postfix(MonsterAI __instance, bool __result)
        {
            FollowerAdvancePlugin.AfterAiUpdate(__instance, __result);
        }
    }
}
