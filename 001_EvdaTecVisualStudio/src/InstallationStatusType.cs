/*
 * Enumerates three installation states, named by which packages are present.
 */
namespace EvdaTec.VisualStudio {
    internal enum InstallationStatusType {
        HasFormsAndXamlButNoLiveXaml,
        HasLiveXamlButNoFormsOrXaml,
        HasLiveXamlAndFormsAndXaml
    }
}
