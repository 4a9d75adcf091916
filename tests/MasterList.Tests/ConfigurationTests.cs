/*
 * Checks that a setting can be written, tested, read and removed, and that Translation picks its
 * table from the "language" setting.
 */
using Xunit;

namespace RenList_Reloaded.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SettingRoundTrip()
        {
            Configuration.PutKey("nick", "A");
            Assert.True(Configuration.Exists("nick"));
            Assert.Equal("A", Configuration.ReadValue("nick"));
            Configuration.RemoveKey("nick");
            Assert.False(Configuration.Exists("nick"));
            Assert.Null(Configuration.ReadValue("nick"));
            // A second RemoveKey on a key that is already gone must not throw.
            Configuration.RemoveKey("nick");
        }

        [Fact]
        public void TranslationFollowsLanguage()
        {
            // Removing the setting reaches the English default case. The test removes it again at
            // the end so that later tests also get English.
            Configuration.RemoveKey("language");
            Assert.Equal("Check for Updates", Translation.GetString(StringType.AutoUpdate_CheckForUpdates));
            Configuration.PutKey("language", "French");
            Assert.Equal("Recherche de mises à jour", Translation.GetString(StringType.AutoUpdate_CheckForUpdates));
            Configuration.PutKey("language", "Turkish");
            Assert.Equal("Yeni Sürüm Kontrolü", Translation.GetString(StringType.AutoUpdate_CheckForUpdates));
            Configuration.RemoveKey("language");
        }
    }
}
