// Small working replacement for the one member that the loader's own Harmony build has and the
// served Lib.Harmony lacks: UnpatchSelf hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
