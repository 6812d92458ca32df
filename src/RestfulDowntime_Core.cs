/*
 * Applies every Harmony patch class in this assembly once at game startup, then logs a message.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RestfulDowntime
{
    [StaticConstructorOnStartup]
    public static class RestfulDowntime_Core
    {
        static RestfulDowntime_Core()
        {
            Harmony harmony = new Harmony("dortarix.restfuldowntime");
            harmony.PatchAll();
            Log.Message("<color=#00ff00>[闭目养神]</color> Harmony 补丁已成功注入！");
        }
    }
}
