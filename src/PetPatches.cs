/*
 * Harmony prefixes that exempt pets from normal creature behaviour: damage, network damage, enemy
 * search and growing up. Each one finds its target method by name, and Prepare drops the patch
 * when that method is absent.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Питомцы не получают урона.
    [HarmonyPatch]
    public static class PetDamagePatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Character), "Damage");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Returning false skips the original Damage, so a pet takes no hit. Every other character
        /// gets true and is damaged as usual.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            return !Pets.IsPet(__instance);
        }
    }

    // То же для урона, пришедшего по сети.
    [HarmonyPatch]
    public static class PetRpcDamagePatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Character), "RPC_Damage");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static bool Prefix(Character __instance)
        {
            return !Pets.IsPet(__instance);
        }
    }

    /// <summary>
    /// Pets never pick a target: FindEnemy is skipped and reports null.
    /// </summary>
    [HarmonyPatch]
    public static class PetNoEnemyPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BaseAI), "FindEnemy");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// __result is set before returning false because the skipped original no longer supplies
        /// one.
        /// </summary>
        static bool Prefix(BaseAI __instance, ref Character __result)
        {
            if (!Pets.IsPet(__instance))
            {
                return true;
            }
            __result = null;
            return false;
        }
    }

    // Питомцы не вырастают.
    [HarmonyPatch]
    public static class PetNoGrowPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Growup), "GrowUpdate");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Skipping GrowUpdate keeps a pet at its current stage.
        /// </summary>
        static bool Prefix(Growup __instance)
        {
            return !Pets.IsPet(__instance);
        }
    }
}
