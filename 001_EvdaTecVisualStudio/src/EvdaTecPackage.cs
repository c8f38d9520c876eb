/*
 * A Visual Studio package that loads in the background both with and without an open solution. On
 * initialization it builds the main view model from the DTE and component-model services and keeps
 * its license info current through Activation's event. It refreshes the installation status at
 * start and whenever a solution opens, and shows the main window unless the settings say not to.
 * Last, it fills the news view model from the news server.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE;
using EvdaTec.VisualStudio.ViewModels;
using EvdaTec.VisualStudio.Views;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace EvdaTec.VisualStudio {
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(PackageGuidString)]
    public sealed class EvdaTecPackage : AsyncPackage {
        public const string PackageGuidString = "5c1f7d3e-8a42-4b6e-9f0d-2e7a91c4b3d8";

        /// <summary>
        /// Kept in a field so the SolutionEvents object, and with it the Opened subscription, stays
        /// alive. A local would let it be collected and the handler stop firing.
        /// </summary>
        private SolutionEvents _solutionEvents;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) {
            // DTE services and WPF windows are used below, so the rest runs on the main thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            var dte = (DTE)await GetServiceAsync(typeof(DTE));
            var componentModel = (IComponentModel)await GetServiceAsync(typeof(SComponentModel));

            var viewModel = new MainWindowViewModel(componentModel, dte);
            viewModel.LicenseInfo = Activation.GetLicenseInfo();
            Activation.LicenseUpdated += (sender, e) => viewModel.LicenseInfo = e.License;
            viewModel.RefreshInstallationStatus();
            _solutionEvents = dte.Events.SolutionEvents;
            _solutionEvents.Opened += viewModel.RefreshInstallationStatus;

            var newsViewModel = new NewsViewModel();
            if (!EvdaTecSettings.DontShowWindowOnStartup)
                new MainWindow(viewModel, newsViewModel).Show();
            // The window is already bound to newsViewModel, so the items appear once this request
            // completes.
            newsViewModel.NewsItems = await new NewsReader().LoadNews();
        }
    }
}
