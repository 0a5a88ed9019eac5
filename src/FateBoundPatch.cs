/*
 * Harmony postfix on Character's Awake that gives each character a FateBoundController component
 * once the patch is applied.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FateBound
{
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FateBoundPatch
    {
        [HarmonyPostfix]
        public static void AwakePatch(Character __instance)
        {
            // The null check avoids adding a second controller when one is already attached.
            if (__instance.GetComponent<FateBoundController>() == null)
            {
                __instance.gameObject.AddComponent<FateBoundController>();
            }
        }
    }
}
