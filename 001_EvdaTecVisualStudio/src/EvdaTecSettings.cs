/*
 * Keeps the extension's settings as child elements of one XML root in settings.xml under local
 * application data. Every property goes through Get and Set, which load the whole file, or load
 * and rewrite it, under one lock.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace EvdaTec.VisualStudio {
    internal static class EvdaTecSettings {
        /// <summary>
        /// Assignable; the tests point it at a fresh temporary directory for each test.
        /// </summary>
        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdaTec", "settings.xml");

        /// <summary>
        /// Serializes reads and writes within this process only.
        /// </summary>
        private static readonly object _sync = new object();

        public static string LicenseKey {
            get => Get("LicenseKey");
            set => Set("LicenseKey", value);
        }

        public static string SubscriberEmail {
            get => Get("SubscriberEmail");
            set => Set("SubscriberEmail", value);
        }

        public static string SubscriptionPassword {
            get => Get("SubscriptionPassword");
            set => Set("SubscriptionPassword", value);
        }

        public static int LiveUpdatesLeft {
            // A missing or unparsable value reads as 0.
            get => int.TryParse(Get("LiveUpdatesLeft"), out var value) ? value : 0;
            set => Set("LiveUpdatesLeft", value);
        }

        public static bool DontShowWindowOnStartup {
            // Reads true only when the stored text parses as a boolean true; a missing or
            // unparsable value gives false.
            get => bool.TryParse(Get("DontShowWindowOnStartup"), out var value) && value;
            set => Set("DontShowWindowOnStartup", value);
        }

        public static bool UpdateWithoutDebugging {
            get => bool.TryParse(Get("UpdateWithoutDebugging"), out var value) && value;
            set => Set("UpdateWithoutDebugging", value);
        }

        public static bool Enable20BetaSupport {
            get => bool.TryParse(Get("Enable20BetaSupport"), out var value) && value;
            set => Set("Enable20BetaSupport", value);
        }

        public static string LicensingServer {
            get => Get("LicensingServer", "https://www.licensing.example");
            set => Set("LicensingServer", value);
        }

        public static string NewsServer {
            get => Get("NewsServer", "https://www.news.example");
            set => Set("NewsServer", value);
        }

        public static void UpdateLastUsage() {
            Set("LastUsage", DateTime.UtcNow);
        }

        private static string Get(string name, string defaultValue = "") {
            lock (_sync) {
                if (!File.Exists(FilePath))
                    return defaultValue;
                // A missing file or element yields defaultValue. An element that is present but
                // empty yields an empty string, not the default.
                return (string)XDocument.Load(FilePath).Root.Element(name) ?? defaultValue;
            }
        }

        private static void Set(string name, object value) {
            lock (_sync) {
                // With no file, starts from an empty Settings root. SetElementValue then adds or
                // replaces the named element, and a null value removes it.
                var document = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("Settings"));
                document.Root.SetElementValue(name, value);
                // A new file's folder may not exist yet; this does nothing when it does.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                document.Save(FilePath);
            }
        }
    }
}
