/*
 * A Harmony postfix runs after each Character.Spawned and passes the character to
 * LocalPlayerTool.AttachOnSpawn, together with the name TidyTerrain_Tool, a zero vector and a
 * one-element type array holding TidyTerrainTool.
 */
using AskaShared.Game;
using HarmonyLib;
using System;
using UnityEngine;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Attaches the terrain tool when a character spawns.
    /// </summary>
    [HarmonyPatch(typeof(SSSGame.Character))]
    public static class CharacterSpawnPatch
    {
        [HarmonyPostfix, HarmonyPatch("Spawned")]
        public static void Spawned(SSSGame.Character __instance)
            => LocalPlayerTool.AttachOnSpawn(__instance, Plugin.Log, "TidyTerrain_Tool", Vector3.zero,
                new Type[] { typeof(TidyTerrainTool) });
    }
}
