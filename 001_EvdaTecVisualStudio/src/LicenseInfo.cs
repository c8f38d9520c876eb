/*
 * Parses and verifies a license key and exposes the result as read-only flags. The two-argument
 * constructor base64-decodes the key into ASCII license text and a signature separated by a
 * newline. It checks the signature against a fixed RSA public key with SHA-1. The text after the
 * first eight characters must match the access key, ignoring case, and those first eight
 * characters are read as an expiry date. A parse or format failure marks the license malformed and
 * invalid instead of throwing. The one-argument constructor represents having no license.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace EvdaTec.VisualStudio {
    public class LicenseInfo : INotifyPropertyChanged {
        private string _accessKey;
        private string _licenseKey;
        private string _license;
        private string _signature;

        public string AccessKey {
            get { return _accessKey; }
            set {
                // Setters raise PropertyChanged only on an ordinal change, so assigning the same
                // value raises nothing.
                if (!string.Equals(_accessKey, value, StringComparison.Ordinal)) {
                    _accessKey = value;
                    OnPropertyChanged("AccessKey");
                }
            }
        }

        public string LicenseKey {
            get { return _licenseKey; }
            set {
                if (!string.Equals(_licenseKey, value, StringComparison.Ordinal)) {
                    _licenseKey = value;
                    OnPropertyChanged("LicenseKey");
                }
            }
        }

        public string License {
            get { return _license; }
            set {
                if (!string.Equals(_license, value, StringComparison.Ordinal)) {
                    _license = value;
                    OnPropertyChanged("License");
                }
            }
        }

        public string Signature {
            get { return _signature; }
            set {
                if (!string.Equals(_signature, value, StringComparison.Ordinal)) {
                    _signature = value;
                    OnPropertyChanged("Signature");
                }
            }
        }

        public DateTime ValidUntil { get; }
        public bool IsValid { get; }
        public bool IsMalformed { get; }

        /// <summary>
        /// A trial is any expiry less than a year away. For example, a license ending in six months
        /// is a trial and one ending in two years is not. MinValue means the date was never parsed.
        /// </summary>
        public bool IsTrial => ValidUntil != DateTime.MinValue && ValidUntil < DateTime.Now.AddYears(1);
        public bool IsEmptyLicense { get; }

        public LicenseInfo(string accessKey) {
            AccessKey = accessKey;
            IsValid = false;
            IsEmptyLicense = true;
        }

        public LicenseInfo(string licenseKeyBase64, string accessKey) {
            // This check sits outside the try, so a blank access key throws to the caller instead
            // of producing a malformed license.
            if (string.IsNullOrWhiteSpace(accessKey))
                throw new ArgumentException(nameof(accessKey));
            AccessKey = accessKey;
            LicenseKey = licenseKeyBase64;

            try {
                const string PublicKey =
                    "<RSAKeyValue><Modulus>2GCA4rfVor/2q7m+NVisL3ZFVvnklg14zeP0F" +
                    "+yNpBdoSm9iuOUBLodsOH6I3Xb0j5/OznYKFpii35RcjiPvww7Uthz1he2G8PGC" +
                    "vFMKuA4Wzgp5Kdv0uR7zSQ8J9lA/rZ7u8wh+h72umBku1pLFL2nvJIT56u4Qe7+" +
                    "OJFLrqWk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                var raw = Convert.FromBase64String(licenseKeyBase64);

                var nls = Encoding.ASCII.GetString(raw);
                var parts = nls.Split('\n');
                // Exactly one newline is allowed. For example, "text\nsig\n" splits into three
                // parts and is rejected.
                if (parts.Length != 2)
                    throw new InvalidOperationException("Invalid licenseKey");

                License = parts[0];
                Signature = parts[1];

                if (string.IsNullOrWhiteSpace(License) || string.IsNullOrWhiteSpace(Signature))
                    throw new InvalidOperationException("Invalid licenseKey");

                var licenceB = Encoding.ASCII.GetBytes(License);

                var str = Signature;
                var signatureB = Convert.FromBase64String(str);

                using (var rsaCsp = new RSACryptoServiceProvider(512)) {
                    rsaCsp.FromXmlString(PublicKey);
                    IsValid = rsaCsp.VerifyData(licenceB, new SHA1CryptoServiceProvider(), signatureB);
                }

                // Substring(8) throws for text shorter than eight characters, and the catch turns
                // that into a malformed license.
                IsValid &= License.Substring(8).Equals(accessKey, StringComparison.InvariantCultureIgnoreCase);

                // ValidUntil is set only when the signature and access key checks pass. Otherwise
                // it stays MinValue, and IsTrial is false.
                if (IsValid) {
                    ValidUntil = DateTime.ParseExact(License.Substring(0, 8), "yyyyMMdd",
                        CultureInfo.InvariantCulture);
                    // The parsed date is midnight at the start of that day. A license dated
                    // 20301231 therefore stops being valid as soon as that day begins.
                    IsValid &= ValidUntil >= DateTime.Now;
                }

                IsEmptyLicense = false;
            } catch {
                // A date that fails to parse after a good signature also lands here, so IsValid is
                // reset.
                IsValid = false;
                IsMalformed = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
