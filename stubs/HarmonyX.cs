// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which BepInEx's Harmony has and Lib.Harmony lacks: it hands on to
// Lib.Harmony's UnpatchAll for this instance's id, so that each plugin removes only its own patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
