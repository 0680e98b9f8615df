/*
 * Code-behind for a window that makes a new view model its data context and forwards the hotword
 * text box's focus changes to that view model's commands. Enter or the close button closes the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnetor.WPF.ViewModels;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// HotwordsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class HotwordsWindow : Window
    {
        private HotwordsViewModel _viewModel;

        public HotwordsWindow()
        {
            InitializeComponent();
            
            // 创建并设置ViewModel
            _viewModel = new HotwordsViewModel();
            DataContext = _viewModel;
            
            // 将热词输入框的焦点变化通知ViewModel
            if (FindName("txtHotword") is TextBox textBox)
            {
                // These handlers are attached only when an element named txtHotword exists and is
                // a TextBox. Otherwise the view model never hears about focus changes.
                textBox.GotFocus += (s, e) => _viewModel.HotwordInputFocusCommand.Execute(null);
                textBox.LostFocus += (s, e) => _viewModel.HotwordInputLostFocusCommand.Execute(null);
            }
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // 回车键关闭窗口
                this.Close();
            }
            
            // The base handler still runs after Close has been called for Enter.
            base.OnKeyDown(e);
        }
    }
}
