/*
 * Carries the newly stored license to LicenseUpdated handlers.
 */
using System;

namespace EvdaTec.VisualStudio {
    public class LicenseEventArgs : EventArgs {
        public LicenseInfo License { get; set; }
    }
}
