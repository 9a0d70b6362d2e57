/*
 * Drives a scripted game with gamepad presses and checks the amount counter, the drop and give
 * chat lines, the give prompt's recipient and the button hints as the bindings change. Each
 * command string goes to Game.Run, and the tests search its returned text for "text:" and "chat:"
 * lines.
 */
using Xunit;

namespace JustDropItems.Tests
{
    public class PadTests
    {
        // The player the give prompt names: "Give Soldier's Syringe(2) to NAME | LB/RB player ...".
        static string Recipient(string ui)
        {
            // The name is matched as a run of non-space characters. Passing ui as the message
            // prints the whole screen text when the prompt is absent.
            var m = System.Text.RegularExpressions.Regex.Match(ui, @"text: Give Soldier's Syringe\(2\) to (\S+) \| LB/RB player  ·  A give  ·  B cancel");
            Assert.True(m.Success, ui);
            return m.Groups[1].Value;
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every fact starts from Game.Fresh.
        /// </summary>
        public PadTests() => Game.Fresh();

        [Fact]
        public void J8_Pad_StepsDropsGives_AndTheHintsNameTheBoundButtons()
        {
            Game.Run("join Nia", "join Ola", "give Me Hoof 10", "frames 2", "select Me Hoof");
            string ui = Game.Run("ui");
            Assert.Contains("text: 1 / 10", ui);
            Assert.Contains("text: LB/RB amount  ·  A drop  ·  Y all  ·  X give", ui);
            // A press steps once, holding repeats after a delay, the triggers give the fast and percent steps.
            Assert.Contains("text: 2 / 10", Game.Run("pad RB", "ui"));
            // Holding RB reaches 3 after ten frames and 4 after twenty, so one more step comes in
            // the second ten frames.
            Assert.Contains("text: 3 / 10", Game.Run("pad RB down", "frames 10", "ui"));
            Assert.Contains("text: 4 / 10", Game.Run("frames 10", "pad RB up", "ui"));
            Assert.Contains("text: 5 / 10", Game.Run("pad RT down", "pad RB", "pad RT up", "ui"));
            Assert.Contains("text: 1 / 10", Game.Run("pad LT down", "pad LB", "pad LT up", "ui"));
            Assert.Contains("chat: Me dropped Paul's Goat Hoof(2)", Game.Run("pad RB", "pad A", "frames 5"));
            // Y drops what is left: 10 were given and 2 already dropped, so 8.
            Assert.Contains("chat: Me dropped Paul's Goat Hoof(8)", Game.Run("pad Y", "frames 5"));

            Game.Run("give Me Syringe 4", "frames 2", "select Me Syringe", "pad RB", "pad X");
            string first = Recipient(Game.Run("ui"));
            string next = Recipient(Game.Run("pad RB", "ui"));
            Assert.NotEqual(first, next);
            // Nia and Ola give two other players, so RB moves to a different name and LB returns
            // to the first.
            Assert.Equal(first, Recipient(Game.Run("pad LB", "ui")));
            int before = Game.Count(first, "Syringe");
            Assert.Contains($"chat: Me gave Soldier's Syringe(2) to {first}", Game.Run("pad A", "frames 60"));
            Assert.Equal(before + 2, Game.Count(first, "Syringe"));
            Assert.Contains("text: LB/RB amount", Game.Run("pad X", "pad B", "ui"));

            // Rebinding changes what acts and what the hints name; off, the pad does nothing.
            Assert.Contains("B drop", Game.Run("set \"9. Gamepad\" DropButton B", "set \"9. Gamepad\" CancelButton A", "ui"));
            Assert.DoesNotContain("dropped", Game.Run("pad A", "frames 5"));
            Assert.Contains("chat: Me dropped Soldier's Syringe", Game.Run("pad B", "frames 5"));
            Assert.DoesNotContain("LB/RB", Game.Run("set \"9. Gamepad\" ShowButtonHints false", "ui"));
            Assert.DoesNotContain("dropped", Game.Run("set \"9. Gamepad\" GamepadEnabled false", "pad B", "frames 5", "ui"));
            // 4 Syringes, minus 2 given and 1 dropped with B, leave 1. The press made with the pad
            // off changed nothing.
            Assert.Equal(1, Game.Count("Me", "Syringe"));
        }
    }
}
