/*
 * Checks that each shipped locale file in the updater folder beside the test assembly loads and
 * returns its language name and culture, and that its game language equals its file code. It also
 * checks that unknown keys fall back to the key itself, or to a given default even when that
 * default is null, and that a missing file reports not ready.
 */
using System;
using System.IO;
using Xunit;

namespace bos_updater_ng.Tests
{
    public class LocaleTests
    {
        [Theory]
        [InlineData("eng", "English", "en-US")]
        [InlineData("rus", "Русский", "ru-RU")]
        public void ShippedLocaleLoadsAndFallsBack(string code, string name, string culture)
        {
            var locale = new Locale(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater", code + ".xml"));

            Assert.True(locale.IsReady());
            Assert.Equal(name, locale.Translate("language"));
            Assert.Equal(culture, locale.Translate("culture"));
            Assert.Equal(code, locale.Translate("game_language"));
            Assert.Equal("no_such_key", locale.Translate("no_such_key"));
            Assert.Equal("default", locale.Translate("no_such_key", "default"));
        }

        [Fact]
        public void MissingFileIsNotReadyAndGivesDefaults()
        {
            var locale = new Locale(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));

            Assert.False(locale.IsReady());
            Assert.Equal("play", locale.Translate("play"));
            Assert.Null(locale.Translate("play", null));
        }
    }
}
