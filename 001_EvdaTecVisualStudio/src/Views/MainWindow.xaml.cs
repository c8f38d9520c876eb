/*
 * Window code-behind that binds the main view model to the whole window and the news view model to
 * the News element only.
 */
using System.Windows;
using EvdaTec.VisualStudio.ViewModels;

namespace EvdaTec.VisualStudio.Views
{
    partial class MainWindow : Window
    {
        public MainWindow(MainWindowViewModel viewModel, NewsViewModel newsViewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            News.DataContext = newsViewModel;
        }
    }
}
