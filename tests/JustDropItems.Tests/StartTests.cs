/*
 * Runs the example host as a separate dotnet process in a temporary folder. It checks a first
 * start and the config file that start writes, then a restart that reads an edited value back. It
 * finishes by checking, in process, the patches, UI components, translations and blacklist.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using JustDropItems.Example;
using RoR2;
using UnityEngine.AddressableAssets;
using Xunit;

namespace JustDropItems.Tests
{
    public class StartTests
    {
        static string Start(string folder, string actions)
        {
            // The assembly path is quoted so that a folder path with spaces still runs.
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(GameHost).Assembly.Location}\"")
            {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using Process p = Process.Start(start);
            p.StandardInput.Write(actions);
            // Closing input ends the action list for the host.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void J1_Start_WritesConfig_ReadsItBack_RegistersPage_AndLoads()
        {
            string folder = Directory.CreateTempSubdirectory("JustDropItems.Start.").FullName;
            string first = Start(folder, "join Bob\ngive Bob Hoof 3\ninv Bob\n");
            Assert.Contains("[Info: JustDropItems] JustDropItems 1.0.0 ready.", first);
            Assert.DoesNotContain("[Warning", first);
            Assert.DoesNotContain("[Error", first);
            Assert.Contains("Paul's Goat Hoof x3: permanent 3", first);
            string cfg = Path.Combine(folder, "config", "com.Brateria.JustDropItems.cfg");
            string[] sections = File.ReadAllLines(cfg).Where(l => l.StartsWith("[")).ToArray();
            Assert.Equal(9, sections.Length);
            // Every setting is on the page, after its description.
            Assert.Contains("Risk of Options page: Drop items", first);
            int bound = File.ReadAllLines(cfg).Count(l => l.Contains(" = "));
            // Each bound setting, a cfg line holding " = ", must match one indented page line
            // holding "] ", so the two counts must be equal.
            Assert.Equal(bound, first.Split('\n').Count(l => l.StartsWith("  ") && l.Contains("] ")));

            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("WheelStep = 1", "WheelStep = 99"));
            string second = Start(folder, "");
            // The out-of-range 99 comes back as 50, the slider's maximum.
            Assert.Contains("IntSlider [1. Controls] WheelStep = 50", second);

            // In process: the hooks, the prefabs, the strings and the blacklist from game load.
            Game.Run("frames 1");
            // Five patched methods are expected, so adding or removing a hook changes this count.
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
            foreach (string key in new[] { "ItemIcon", "ItemIconScoreboard_InGame", "ScoreboardStrip", "HUDSimple" })
                Assert.NotEmpty(((UnityEngine.GameObject)Addressables.assets[$"RoR2/Base/UI/{key}.prefab"]).GetComponentsInChildren<TradeSlot>(true));
            Assert.Equal("У хоста нет Just Drop Items: выбрасывать и передавать предметы нельзя.", Language.GetString(Tokens.NoHost, "ru"));
            Assert.Contains(ItemCatalog.FindItemIndex("CaptainDefenseMatrix"), Settings.BlockedItems);
        }
    }
}
