/*
 * Two Harmony postfixes that show a pet's ZDO TamedName instead of its creature name, both in the
 * plain hover name and inside the Tameable hover text.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    // Для питомца показываем имя из ZDO TamedName вместо имени существа.
    [HarmonyPatch]
    public static class PetHoverNamePatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Character), "GetHoverName");
        }

        /// <summary>
        /// Harmony skips the class when this returns false, so a missing method turns the patch off
        /// instead of failing.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static void Postfix(Character __instance, ref string __result)
        {
            if (!Pets.IsPet(__instance))
            {
                return;
            }
            string n = Pets.NameOf(__instance);
            // An empty stored name leaves the game's name untouched.
            if (n.Length > 0)
            {
                __result = n;
            }
        }
    }

    // В подсказке Tameable заменяем локализованное имя существа на имя питомца.
    [HarmonyPatch]
    public static class PetHoverTextPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Tameable), "GetHoverText");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                Character c = __instance.GetComponent<Character>();
                if (c == null || !Pets.IsPet(c))
                {
                    return;
                }
                string nm = Pets.NameOf(c);
                if (nm.Length == 0 || string.IsNullOrEmpty(__result))
                {
                    return;
                }
                // Localize turns the m_name token into the text that the hover string actually
                // contains.
                string orig = Localization.instance.Localize(c.m_name);
                if (!string.IsNullOrEmpty(orig))
                {
                    // Every occurrence of the localized creature name is replaced, not only the
                    // first. Any exception leaves the original text.
                    __result = __result.Replace(orig, nm);
                }
            }
            catch { }
        }
    }
}
