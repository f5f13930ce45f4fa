// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the real package this project uses) lacks:
// it undoes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
