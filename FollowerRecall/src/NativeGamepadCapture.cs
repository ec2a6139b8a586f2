/*
 * Tracks a left-trigger-plus-face-button combo on the gamepad and hides the buttons it uses from
 * the game's own input. Postfixing ZInput.InternalUpdate calls NativeGamepad.SampleNative each
 * input update. ComboState turns each frame's held flags into one-shot commands and block flags.
 * The conflict patch forces ZInput's string-keyed button queries to return false whenever
 * SuppressNativeButton says so.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Zenberen.FollowerCommands;

internal sealed class ComboState
{
    private bool previousAdvance;
    private bool previousRecall;
    private bool pendingAdvance;
    private bool pendingRecall;
    private bool consumedAdvance;
    private bool consumedRecall;
    private int advanceReleased = -1;
    private int recallReleased = -1;

    internal void Sample(int frame, bool enabled, bool allowed, bool triggerHeld, bool advanceHeld, bool recallHeld)
    {
        if (!enabled)
        {
            Reset();
            return;
        }

        var advanceDown = triggerHeld && advanceHeld;
        var recallDown = triggerHeld && recallHeld;
        // While not allowed, pending commands and blocks are dropped, but the previous flags still
        // update below. A combo held through that time therefore cannot fire as a new press later.
        if (!allowed)
        {
            pendingAdvance = false;
            pendingRecall = false;
            consumedAdvance = false;
            consumedRecall = false;
            advanceReleased = -1;
            recallReleased = -1;
        }
        else
        {
            // This fires only on the frame the combo goes down. Holding the other button at the
            // same time cancels it, so pressing both buttons yields neither command.
            if (advanceDown && !recallHeld && !previousAdvance)
                pendingAdvance = true;
            if (recallDown && !advanceHeld && !previousRecall)
                pendingRecall = true;
            // Storing the release frame keeps BlockAdvance true for the frame the button comes up.
            if (consumedAdvance && !advanceHeld)
                advanceReleased = frame;
            if (consumedRecall && !recallHeld)
                recallReleased = frame;
            // Once the button is consumed it stays blocked while held, even after the trigger is
            // let go. For example, if the trigger is released while west is still held,
            // consumedAdvance stays true.
            consumedAdvance = advanceHeld && (consumedAdvance || triggerHeld);
            consumedRecall = recallHeld && (consumedRecall || triggerHeld);
        }
        previousAdvance = advanceDown;
        previousRecall = recallDown;
    }

    /// <summary>
    /// This returns the pending press once and clears it, so each press gives exactly one command.
    /// </summary>
    internal bool TakeAdvance()
    {
        var value = pendingAdvance;
        pendingAdvance = false;
        return value;
    }

    internal bool TakeRecall()
    {
        var value = pendingRecall;
        pendingRecall = false;
        return value;
    }

    internal bool BlockAdvance(int frame) => consumedAdvance || advanceReleased == frame;
    internal bool BlockRecall(int frame) => consumedRecall || recallReleased == frame;
    /// <summary>
    /// This matches control paths by suffix. The trigger is only hidden while it is held and one of
    /// the buttons is being blocked.
    /// </summary>
    internal static bool BlocksPath(string path, bool blockAdvance, bool blockRecall, bool triggerHeld)
    {
        return !string.IsNullOrEmpty(path) &&
               ((blockAdvance && path.EndsWith("/buttonWest", System.StringComparison.OrdinalIgnoreCase)) ||
                (blockRecall && path.EndsWith("/buttonSouth", System.StringComparison.OrdinalIgnoreCase)) ||
                (triggerHeld && (blockAdvance || blockRecall) && path.EndsWith("/leftTrigger", System.StringComparison.OrdinalIgnoreCase)));
    }

    internal void Reset()
    {
        previousAdvance = previousRecall = false;
        pendingAdvance = pendingRecall = false;
        consumedAdvance = consumedRecall = false;
        advanceReleased = recallReleased = -1;
    }
}

[HarmonyPatch(typeof(ZInput), "InternalUpdate")]
internal static class NativeGamepadCapturePatch
{
    private static void Postfix() => NativeGamepad.SampleNative();
}

[HarmonyPatch]
internal static class NativeGamepadConflictPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        // Only the overloads that take a single string name are patched.
        foreach (var name in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            yield return typeof(ZInput).GetMethod(
                name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
    }

    private static bool Prefix(string name, ref bool __result)
    {
        if (!NativeGamepad.SuppressNativeButton(name))
            return true;
        // Returning false skips the original method, so the game reads the button as not pressed.
        __result = false;
        return false;
    }
}
