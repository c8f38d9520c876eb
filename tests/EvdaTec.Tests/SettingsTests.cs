/*
 * Tests EvdaTecSettings against a fresh, non-existent settings path for each test. They check the
 * defaults when no file exists and that written values round-trip through the XML file.
 */
using System.IO;
using System.Xml.Linq;
using EvdaTec.VisualStudio;
using Xunit;

namespace EvdaTec.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            EvdaTecSettings.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.xml");
        }

        [Fact]
        public void MissingFileGivesTheDefaults()
        {
            Assert.Equal("", EvdaTecSettings.LicenseKey);
            Assert.Equal("", EvdaTecSettings.SubscriberEmail);
            Assert.Equal(0, EvdaTecSettings.LiveUpdatesLeft);
            Assert.False(EvdaTecSettings.DontShowWindowOnStartup);
            Assert.Equal("https://www.licensing.example", EvdaTecSettings.LicensingServer);
            // Reading alone must not create the file.
            Assert.False(File.Exists(EvdaTecSettings.FilePath));
        }

        [Fact]
        public void ValuesWrittenAreReadBackFromTheFile()
        {
            EvdaTecSettings.SubscriberEmail = "user@mail.example";
            EvdaTecSettings.LiveUpdatesLeft = 7;
            EvdaTecSettings.Enable20BetaSupport = true;
            EvdaTecSettings.UpdateLastUsage();

            // Reads the raw XML to confirm that values are stored as elements named after the
            // properties.
            var root = XDocument.Load(EvdaTecSettings.FilePath).Root;
            Assert.Equal("user@mail.example", (string)root.Element("SubscriberEmail"));
            Assert.Equal("user@mail.example", EvdaTecSettings.SubscriberEmail);
            Assert.Equal(7, EvdaTecSettings.LiveUpdatesLeft);
            Assert.True(EvdaTecSettings.Enable20BetaSupport);
            // A boolean that was never written reads false even when the file exists.
            Assert.False(EvdaTecSettings.UpdateWithoutDebugging);
            Assert.NotNull(root.Element("LastUsage"));
        }
    }
}
