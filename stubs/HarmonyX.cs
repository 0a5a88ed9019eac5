// Stand-in for the one member of HarmonyX (BepInEx's fork of Harmony) that the plug-in calls and
// that Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Patches with the [HarmonyPatch] attributes of one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
