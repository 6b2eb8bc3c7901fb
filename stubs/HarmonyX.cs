// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony does not have.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches made under this instance's ID.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
