// Stand-in: the contracts that Visual Studio's NuGet provides to extensions through IComponentModel
// (the NuGet.VisualStudio package is not served here). Only the members that InstallationHelper calls;
// Visual Studio hands in the implementations.
using EnvDTE;

namespace NuGet.VisualStudio {
    public interface IVsPackageInstaller {
        void InstallPackage(string source, Project project, string packageId, string version, bool ignoreDependencies);
    }

    public interface IVsPackageUninstaller {
        void UninstallPackage(Project project, string packageId, bool removeDependencies);
    }

    public interface IVsPackageInstallerServices {
        bool IsPackageInstalled(Project project, string packageId);
    }
}
