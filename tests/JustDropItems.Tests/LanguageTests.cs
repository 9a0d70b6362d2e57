using Xunit;

namespace JustDropItems.Tests
{
    public class LanguageTests
    {
        public LanguageTests() => Game.Fresh();

        [Fact]
        public void J14_TheLoadedLanguage_SetsNoticesRefusalsKindsNotesAndHints()
        {
            Game.Run("give Me Hoof 3", "give Me Hoof 2 ethereal", "set \"4. Permissions\" MaxPerAction 4", "language ru", "hover Me Hoof", "wheel 4", "frames 10", "wheel 1");
            string ui = Game.Run("ui");
            Assert.Contains("text: 4 / 4 из 5", ui);
            Assert.Contains("text: 3 Постоянные  ·  1 эфирный", ui);
            Assert.Contains("chat: Me выбрасывает: Козье копыто Пола(4) (1 эфирный)", Game.Run("click", "frames 5"));
            Assert.Contains("chat: Защитные микроботы: этот предмет нельзя выбросить или передать.",
                Game.Run($"justdrop_drop {Game.Master("Me").networkIdentity.netId.Value} 0 4 1"));
            Assert.Contains("LB/RB количество  ·  A выбросить", Game.Run("unhover", "select Me Hoof", "ui"));
            ui = Game.Run("language en", "ui");
            Assert.Contains("LB/RB amount  ·  A drop", ui);
            Assert.Contains("text: 1 / 1", ui);
        }
    }
}
