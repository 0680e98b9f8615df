/*
 * The dialog creates its own LoginViewModel and makes it the DataContext for the XAML bindings. It
 * closes with a true DialogResult when LoginSucceeded is raised. On Closed it unhooks that handler
 * and calls Cleanup.
 */
using System;
using System.Windows;
using Selnetor.WPF.ViewModels;

namespace Selnetor.WPF.Views.Dialogs;

/// <summary>
/// 短信验证码登录对话框，绑定 LoginViewModel；登录成功时以 DialogResult = true 关闭
/// </summary>
public partial class SmsLoginDialog : Window
{
    private readonly LoginViewModel _viewModel;

    /// <summary>
    /// 创建对话框及其视图模型
    /// </summary>
    public SmsLoginDialog()
    {
        InitializeComponent();

        _viewModel = new LoginViewModel();
        _viewModel.LoginSucceeded += OnLoginSucceeded;
        DataContext = _viewModel;

        Closed += OnClosed;
    }

    private void OnLoginSucceeded(object? sender, EventArgs e)
    {
        // This is valid only for a window opened with ShowDialog; WPF throws
        // InvalidOperationException when it is set on a window opened with Show.
        DialogResult = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.LoginSucceeded -= OnLoginSucceeded;
        _viewModel.Cleanup();
    }
}
