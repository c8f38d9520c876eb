/*
 * Caches one LicenseInfo built from the stored license key and raises LicenseUpdated each time it
 * is replaced. GetLicenseInfo loads it lazily on first use. LoadLicenseInfo tries the current
 * access key, tries the legacy one only if that fails, and stores the result through
 * UpdateLicense.
 */
namespace EvdaTec.VisualStudio {
    internal static class Activation {
        private static LicenseInfo _licenseInfo;

        public delegate void LicenseUpdatedHandler(object sender, LicenseEventArgs e);

        public static event LicenseUpdatedHandler LicenseUpdated;

        public static LicenseInfo GetLicenseInfo() {
            if (_licenseInfo == null)
                LoadLicenseInfo();

            return _licenseInfo;
        }

        public static void LoadLicenseInfo() {
            var licenseKey = EvdaTecSettings.LicenseKey;

            if (string.IsNullOrEmpty(licenseKey)) {
                UpdateLicense(new LicenseInfo(GetAccessKey(false)));
                return;
            }

            var newLicense = new LicenseInfo(licenseKey, GetAccessKey(false));
            // A legacy-keyed license is used only when it verifies; otherwise the invalid license
            // built with the current key is still stored.
            if (!newLicense.IsValid) {
                var legacy = new LicenseInfo(licenseKey, GetAccessKey(true));
                if (legacy.IsValid) {
                    UpdateLicense(legacy);
                    return;
                }
            }
            UpdateLicense(newLicense);
        }

        public static string GetAccessKey(bool isLegacy = false) {
            return "pwHMKEpyHiqtL1TdlLKMog==";
        }

        internal static void UpdateLicense(LicenseInfo newLicense) {
            _licenseInfo = newLicense;
            // The sender is null because the class is static.
            LicenseUpdated?.Invoke(null, new LicenseEventArgs {
                License = newLicense
            });
        }
    }
}
