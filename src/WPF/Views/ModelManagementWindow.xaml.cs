/*
 * Code-behind for a window that creates its own ModelManagementViewModel, sets it as the
 * DataContext so the view's bindings resolve against it, and closes itself when the close button
 * handler runs.
 */
using System.Windows;
using Selnetor.WPF.ViewModels;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// ModelManagementWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ModelManagementWindow
    {
        private ModelManagementViewModel? _viewModel;

        public ModelManagementWindow()
        {
            InitializeComponent();
            _viewModel = new ModelManagementViewModel();
            DataContext = _viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
