/*
 * Scans each project in the open solution and adds an install or uninstall entry for LiveXAML to
 * the view model's project list. GetProjectStatuses collects a project's assembly reference names,
 * its file names and whether the LiveXAML NuGet package is present. CreateInstallAction or
 * CreateUninstallAction then wraps the matching package operation in a command. Running that
 * command refreshes the list through the view model. If it fails, manual instructions appear in
 * InstallationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using NuGet.VisualStudio;
using VSLangProj;
using EvdaTec.VisualStudio.Infrastructure;
using EvdaTec.VisualStudio.ViewModels;

namespace EvdaTec.VisualStudio {
    internal class InstallationHelper {
        public static void GetProjectStatuses(IComponentModel componentModel, DTE dte, MainWindowViewModel viewModel) {
            try {
                // The list is cleared first, so it stays empty if a package service is missing or
                // scanning throws early.
                viewModel.Projects.Clear();

                var installer = componentModel.GetService<IVsPackageInstaller>();
                var uninstaller = componentModel.GetService<IVsPackageUninstaller>();
                var installerServices = componentModel.GetService<IVsPackageInstallerServices>();

                if (installer == null || uninstaller == null || installerServices == null)
                    return;

                foreach (Project project in dte.Solution.Projects) {
                    // Projects whose automation object is not a VSProject are skipped and get no
                    // entry.
                    if (!(project.Object is VSProject vsProject))
                        continue;

                    var referenceNames = GetReferenceNames(vsProject);

                    // Matches names such as "Xamarin.Forms.Core". Because of the trailing dot, a
                    // reference named exactly "Xamarin.Forms" does not count.
                    var hasFormsReference = referenceNames.Any(name => name.StartsWith("Xamarin.Forms."));

                    var filenames = DteHelpers.GetFileList(project).Select(pi => DteHelpers.GetFilename(pi)).ToList();
                    var hasXamlPage = filenames.Any(fn => fn.EndsWith(".xaml", StringComparison.InvariantCultureIgnoreCase));

                    var hasLiveXamlReference = installerServices.IsPackageInstalled(project, "LiveXAML");

                    // Case trace: XAML and Forms without LiveXAML gives an install entry. LiveXAML
                    // without XAML or without Forms takes the second branch. The third branch is
                    // reached only when all three are present. A project lacking LiveXAML and also
                    // lacking XAML or Forms gets no entry.
                    if (hasXamlPage && hasFormsReference && !hasLiveXamlReference) {
                        //1. It has Xaml pages and Xamarin Forms, but no LiveXaml - install opportunity
                        CreateInstallAction(viewModel, installer, project);
                    } else if ((!hasXamlPage || !hasFormsReference) && hasLiveXamlReference) {
                        //2. It has no Xaml or no Forms but LiveXaml - uninstall opportunity
                        CreateUninstallAction(viewModel, uninstaller, project, InstallationStatusType.HasLiveXamlButNoFormsOrXaml);
                    } else if (hasLiveXamlReference && hasXamlPage) {
                        CreateUninstallAction(viewModel, uninstaller, project, InstallationStatusType.HasLiveXamlAndFormsAndXaml);
                    }
                }
            } catch (Exception e) {
                Logger.WriteLine("Failed to diagnose problems");
                Logger.WriteLine(e.ToString());
            }
        }

        private static void CreateUninstallAction(MainWindowViewModel viewModel, IVsPackageUninstaller uninstaller, Project project, InstallationStatusType installationStatusType) {
            var status = new InstallationStatus {
                ProjectName = project.Name,
                StatusType = installationStatusType,
                DoAction = new ActionCommand(_ => {
                    try {
                        // removeDependencies also removes the packages that LiveXAML brought in.
                        uninstaller.UninstallPackage(project, "LiveXAML", removeDependencies: true);
                        // Refreshing rebuilds the list, so this project's entry changes or
                        // disappears once the package state changes.
                        viewModel.RefreshInstallationStatus();
                    } catch {
                        viewModel.InstallationResult = "Failed to automatically uninstall LiveXAML from " + project.Name + Environment.NewLine + "Please try uninstalling it manually: uninstall-package LiveXAML";
                    }
                })
            };
            viewModel.Projects.Add(status);
        }

        private static void CreateInstallAction(MainWindowViewModel viewModel, IVsPackageInstaller installer, Project project) {
            var status = new InstallationStatus {
                ProjectName = project.Name,
                StatusType = InstallationStatusType.HasFormsAndXamlButNoLiveXaml,
                DoAction = new ActionCommand(_ => {
                    try {
                        // The final false keeps dependencies from being ignored during the
                        // install.
                        installer.InstallPackage(null, project, "LiveXAML", null, false);
                        viewModel.RefreshInstallationStatus();
                    } catch {
                        viewModel.InstallationResult = "Failed to automatically install LiveXAML into " + project.Name + Environment.NewLine + "Please try installing it manually: install-package LiveXAML";
                    }
                })
            };
            viewModel.Projects.Add(status);
        }

        /// <summary>
        /// Keeps only assembly references with non-blank names; other reference types are dropped.
        /// </summary>
        private static IReadOnlyList<string> GetReferenceNames(VSProject project) {
            return project
                .References
                .Cast<Reference>()
                .Where(rf => rf.Type == prjReferenceType.prjReferenceTypeAssembly)
                .SelectMany(rf => new[] {
                    rf.Name
                })
                .Where(reference => !string.IsNullOrWhiteSpace(reference))
                .ToList();
        }
    }

    /// <summary>
    /// Holds one row of the project list: the project name, which case applies, and the command
    /// that acts on it.
    /// </summary>
    internal class InstallationStatus {
        public string ProjectName { get; set; }
        public InstallationStatusType StatusType { get; set; }
        public ICommand DoAction { get; set; }
    }
}
