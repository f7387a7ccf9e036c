/*
 * Checks that starting the plugin reads the meta file from the config folder, logs its startup
 * line with no "не применён" message, attaches RogueUI and registers Harmony patches under
 * RoguePlugin.GUID. It then destroys the plugin and checks that only patches owned by that GUID
 * are removed, while a patch from another Harmony id on the same method stays.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimRogue;
using Xunit;

namespace PluginTests
{
    public class StartTests
    {
        /// <summary>
        /// Harmony.GetPatchInfo gives the patch record of a method, whose Owners lists every
        /// Harmony id that patched it.
        /// </summary>
        private static Patches PatchesOf(MethodBase m) { return Harmony.GetPatchInfo(m); }

        [Fact]
        public void LoadsMetaPatchesAndUnloadsOnlyItsOwnPatches()
        {
            string metaDir = World.NewFolder();
            Directory.CreateDirectory(metaDir);
            // The meta file must exist before the World is built, so that the plugin finds one
            // defeated boss when it starts.
            File.WriteAllText(Path.Combine(metaDir, "ValheimRogue_meta.json"), "{\"DefeatedBosses\":[\"Meadows\"]}");
            MethodInfo carry = AccessTools.Method(typeof(Player), "GetMaxCarryWeight");
            var other = new Harmony("another.mod");
            // A second owner patches the same getter, so that the unload check can tell the
            // plugin's own patches apart from a foreign one.
            other.Patch(carry, postfix: new HarmonyMethod(typeof(StartTests), nameof(Plus1)));
            try
            {
                using (var w = new World(spawn: false, config: metaDir))
                {
                    Assert.Contains("Meadows", Meta.Data.DefeatedBosses);
                    Assert.Contains("Bridaro BETA 0.4.64 загружен", w.Log);
                    Assert.DoesNotContain("не применён", w.Log);
                    Assert.NotNull(w.Plugin.GetComponent<RogueUI>());
                    Assert.Contains(RoguePlugin.GUID, PatchesOf(carry).Owners);
                    Assert.Contains(RoguePlugin.GUID, PatchesOf(AccessTools.Method(typeof(Character), "OnDeath")).Owners);

                    Object.Destroy(w.Plugin);
                    // One step lets the queued destroy run before the patch owners are read again.
                    w.Step();
                    Assert.DoesNotContain(RoguePlugin.GUID, PatchesOf(carry).Owners);
                    Assert.Contains("another.mod", PatchesOf(carry).Owners);
                }
            }
            finally { other.UnpatchAll("another.mod"); }
        }

        /// <summary>
        /// Only the presence of this postfix as a patch matters; its effect on the result is never
        /// checked.
        /// </summary>
        private static void Plus1(ref float __result) { __result += 1f; }
    }
}
