using System.IO;
using System.Linq;
using JustDropItems.Example;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JustDropItems.Tests
{
    // One example host for the whole run, as the loader loads the plugin once; each test starts from a fresh run.
    internal static class Game
    {
        static readonly StringWriter output = new StringWriter();
        static GameHost host;
        static readonly System.Collections.Generic.List<(string section, string key)> changed = new System.Collections.Generic.List<(string, string)>();

        internal static GameHost Host
        {
            get
            {
                if (host != null) return host;
                BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "JustDropItems.Tests." + System.Guid.NewGuid().ToString("N"));
                return host = new GameHost(output);
            }
        }

        // Runs the actions and gives back what they printed.
        internal static string Run(params string[] actions)
        {
            GameHost h = Host;
            int start = output.GetStringBuilder().Length;
            foreach (string action in actions)
            {
                if (action.StartsWith("set ")) changed.Add((action.Split('"')[1], action.Split('"')[2].Trim().Split(' ')[0]));
                h.Act(action);
            }
            return output.ToString().Substring(start);
        }

        // Settings back to their defaults, the local player emptied and alive, nothing on the ground, a new run.
        internal static void Fresh()
        {
            GameHost h = Host;
            foreach (var (section, key) in changed) h.Plugin.Config[section, key].BoxedValue = h.Plugin.Config[section, key].DefaultValue;
            changed.Clear();
            foreach (GenericPickupController pickup in GenericPickupController.instances.ToArray()) UnityEngine.Object.Destroy(pickup.gameObject);
            Run("revive Me", "equip Me none", "end", "language en", "unhover", "select none none", "frames 20");
            Inventory inv = Master("Me").inventory;
            foreach (ItemIndex item in inv.itemAcquisitionOrder.ToArray())
            {
                inv.RemoveItemPermanent(item, 1000);
                inv.RemoveItemRented(item, 1000);
                inv.RemoveItemTemp(item, 1000f);
                inv.GiveItemChanneled(item, -1000);
            }
        }

        internal static CharacterMaster Master(string name)
            => PlayerCharacterMasterController.instances.First(p => p.networkUser ? p.networkUser.userName == name : p.name == name).master;

        internal static int Count(string player, string item)
            => Master(player).inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(item));
    }
}
