/*
 * Runs a scripted game through Game.Run command strings and checks the chat lines it prints for
 * the /drop and /give chat commands. The tests cover the ChatCommands switch in "7. Chat", how an
 * item query and a player name are matched, the help line for an incomplete command, and each
 * refusal message. Each test starts from Game.Fresh. Each said command is followed by "frames"
 * steps before its output is checked.
 */
using Xunit;

namespace JustDropItems.Tests
{
    public class ChatTests
    {
        /// <summary>
        /// xUnit builds a new ChatTests for each test, so Game.Fresh runs before every test.
        /// </summary>
        public ChatTests() => Game.Fresh();

        [Fact]
        public void J9_DropAndGiveBySaying_HelpAndRefusals()
        {
            Game.Run("join Pat", "join Quinn", "give Me Hoof 5", "give Me Syringe 3", "equip Me Fruit");
            // Chat commands are still off, so a /drop said in chat drops nothing.
            Assert.DoesNotContain("dropped", Game.Run("say \"/drop goat 2\"", "frames 5"));
            Game.Run("set \"7. Chat\" ChatCommands true");
            string output = Game.Run("say \"/drop goat 2\"", "frames 5");
            // Replace strips carriage returns so the two-line expectation holds with either line
            // ending.
            Assert.Contains("chat: Me: /drop goat 2\nchat: Me dropped Paul's Goat Hoof(2)", output.Replace("\r", ""));
            // "x" is not a number, yet one Hoof is still dropped: 5 - 2 - 1 leaves the 2 counted
            // next.
            Assert.Contains("chat: Me dropped Paul's Goat Hoof", Game.Run("say \"/d Hoof x\"", "frames 5"));
            Assert.Equal(2, Game.Count("Me", "Hoof"));
            Assert.Contains("chat: Me gave Soldier's Syringe(2) to Pat", Game.Run("say \"/give soldier pat 2\"", "frames 5"));
            // "equip" picks the equipment, and "qu" finds a player by the start of the name.
            Assert.Contains("chat: Me gave Foreign Fruit to Quinn", Game.Run("say \"/g equip qu\"", "frames 60"));
            // Of the three syringes, the /give above passed two to the receiver.
            Assert.Equal(2, Game.Count("Pat", "Syringe"));
            Assert.Contains("chat: Quinn dropped Foreign Fruit", Game.Run("as Quinn say \"/drop e\"", "frames 5"));
            string help = "/drop {item} [amount]   /give {item} {player} [amount]   (\"equip\" = equipment)";
            // A /drop with no item gets the help line.
            Assert.Contains("chat: " + help, Game.Run("say \"/drop\""));
            Assert.Contains("-> Pat chat: " + help, Game.Run("frames 5", "say \"/give hoof\""));
            // Feather was never given, so it is not found.
            Assert.Contains("chat: That item is no longer there.", Game.Run("frames 5", "say \"/drop feather\""));
            Assert.Contains("chat: That player isn't in the game.", Game.Run("frames 5", "say \"/give hoof nobody\""));
            // A sender without the plugin hears the refusal as chat.
            Assert.Contains("-> Pat chat: The host doesn't allow dropping or giving lunar items.", Game.Run("give Pat LunarDagger 1", "as Pat say \"/drop shaped\""));
        }

        [Fact]
        public void J9_FindItemAndPlayer_ExactBeforePrefixBeforeContains_NewestFirst_AnyNameTheItemHas()
        {
            Game.Run("join Rob", "join Robin", "set \"7. Chat\" ChatCommands true", "give Me Syringe 1", "give Me Crowbar 1", "give Me Hoof 1", "give Me Feather 1");
            // "crowbar" is exact, though "hoof" was picked up after it.
            Assert.Contains("dropped Crowbar", Game.Run("say \"/drop crowbar\"", "frames 5"));
            // A prefix wins over a newer item that only contains the word.
            Assert.Contains("dropped Hopoo Feather", Game.Run("say \"/drop hopoo\"", "frames 5"));
            // Among prefixes and contains matches, the newest pickup first; internal and Russian names too.
            Assert.Contains("dropped Paul's Goat Hoof", Game.Run("give Me Syringe 1", "say \"/drop o\"", "frames 5"));
            // "Syringe" matches the item's internal name exactly, while its shown name is
            // Soldier's Syringe.
            Assert.Contains("dropped Soldier's Syringe", Game.Run("say \"/drop Syringe\"", "frames 5"));
            // With the language set to Russian, the Russian item name matches. The trailing
            // "language en" restores English for the rest of the test.
            Assert.Contains("выбрасывает: Шприц солдата", Game.Run("language ru", "give Me Syringe 1", "say \"/drop шприц\"", "frames 5", "language en"));
            // Items no longer held, and a query of no letters, match nothing.
            Assert.Contains("That item is no longer there.", Game.Run("say \"/drop crowbar\"", "frames 5"));
            // "---" holds no letters, so it matches nothing even though a Hoof is held.
            Assert.Contains("That item is no longer there.", Game.Run("give Me Hoof 1", "say \"/drop ---\"", "frames 5"));
            // Players: an exact name first, then the first that contains it.
            Game.Run("give Me Hoof 2");
            // The newline right after the name shows the exact match won over the longer name that
            // starts with it.
            Assert.Contains("to Rob\n", Game.Run("say \"/give hoof rob\"", "frames 5").Replace("\r", ""));
            // "bin" is in the middle of the name, so only a contains match finds it.
            Assert.Contains("to Robin", Game.Run("say \"/give hoof bin\"", "frames 5"));
            // "..." holds no letters, so it matches no player.
            Assert.Contains("That player isn't in the game.", Game.Run("say \"/give hoof ...\"", "frames 5"));
        }
    }
}
