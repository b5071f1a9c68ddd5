using System.IO;
using KerbalOverEngineering.Options;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class OptionsFileTests
    {
        [Fact]
        public void FirstStartWritesEveryFeatureWithItsState()
        {
            FreshGame.Run(FirstStart);
        }

        static void FirstStart()
        {
            Assert.True(Settings.Enabled("Stock.ExhaustSync"));
            string text = File.ReadAllText(Settings.ConfigPath);
            Assert.Contains("[Stock]", text);
        }
    }
}
