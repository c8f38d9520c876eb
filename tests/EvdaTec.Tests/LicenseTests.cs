/*
 * xUnit tests of how LicenseInfo parses keys and how Activation loads and publishes the stored
 * key. Each test gets a fresh settings path. Parallel runs are disabled for the assembly because
 * the tests share the static EvdaTecSettings.FilePath and Activation's static state.
 */
using System;
using System.IO;
using System.Text;
using EvdaTec.VisualStudio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaTec.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Computed once for the class and used both to build keys and to parse them.
        /// </summary>
        private static readonly string AccessKey = Activation.GetAccessKey(false);

        public LicenseTests()
        {
            EvdaTecSettings.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.xml");
        }

        /// <summary>
        /// Builds a key in the shape these tests feed to LicenseInfo: license and signature joined
        /// by a newline, ASCII-encoded, then base64.
        /// </summary>
        private static string Key(string license, string signature)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(license + "\n" + signature));
        }

        [Fact]
        public void EmptyKeyIsAnEmptyLicense()
        {
            // The fresh path has no file, so the stored key reads as an empty string and yields an
            // empty license.
            Activation.LoadLicenseInfo();
            var info = Activation.GetLicenseInfo();

            Assert.False(info.IsValid);
            Assert.True(info.IsEmptyLicense);
            Assert.False(info.IsMalformed);
            Assert.False(info.IsTrial);
        }

        /// <summary>
        /// The first input is not valid base64. The second is valid base64 that the test still
        /// expects to be treated as malformed.
        /// </summary>
        [Theory]
        [InlineData("not base64!")]
        [InlineData("b25lIGxpbmU=")]
        public void MalformedKeyIsNotValid(string licenseKey)
        {
            var info = new LicenseInfo(licenseKey, AccessKey);

            Assert.False(info.IsValid);
            Assert.True(info.IsMalformed);
            Assert.False(info.IsEmptyLicense);
            Assert.Equal(licenseKey, info.LicenseKey);
        }

        [Fact]
        public void KeyWhoseSignatureDoesNotVerifyIsNotValid()
        {
            // The key has a well-formed license and signature part, so License is filled in, but
            // the signature does not verify.
            var licenseKey = Key("20991231" + AccessKey, Convert.ToBase64String(new byte[128]));

            var info = new LicenseInfo(licenseKey, AccessKey);

            Assert.False(info.IsValid);
            Assert.False(info.IsMalformed);
            Assert.False(info.IsEmptyLicense);
            Assert.Equal("20991231" + AccessKey, info.License);
        }

        [Fact]
        public void LoadLicenseInfoPublishesTheKeptKey()
        {
            var licenseKey = Key("20991231" + AccessKey, Convert.ToBase64String(new byte[128]));
            EvdaTecSettings.LicenseKey = licenseKey;
            LicenseInfo published = null;
            // Captures the license carried by the event raised during loading.
            Activation.LicenseUpdatedHandler handler = (s, e) => published = e.License;
            Activation.LicenseUpdated += handler;
            try
            {
                Activation.LoadLicenseInfo();
            }
            finally
            {
                // Unsubscribing in finally keeps the static event from holding this handler into
                // later tests.
                Activation.LicenseUpdated -= handler;
            }

            Assert.Equal(licenseKey, published.LicenseKey);
            Assert.False(published.IsValid);
            // The published instance must be the very one that GetLicenseInfo later returns.
            Assert.Same(published, Activation.GetLicenseInfo());
        }
    }
}
