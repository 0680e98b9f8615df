/*
 * Lets a user switch the text-correction feature on or off and create, edit or delete the
 * correction groups held by the shared TextCorrectionService. On load it reads the feature switch,
 * ties whether the switch can be used to the current user's Vip2 membership, then fetches the
 * group list. Each create, edit or delete goes through a modal dialog or confirmation, calls the
 * service, invalidates its group cache and reloads the list. The view is therefore rebuilt from
 * the service rather than patched in place. Errors are logged and shown in message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using selnetor.Services.AuthService;
using selnetor.Services.TextCorrectionService;
using selnetor.Utils.Logger;
using selnetor.Models.APIModels;

namespace Selnetor.WPF.Views;

/// <summary>
/// TextCorrectionManagementWindow.xaml 的交互逻辑
/// </summary>
public partial class TextCorrectionManagementWindow : Window
{
    private readonly TextCorrectionService _textCorrectionService;
    private readonly ILogger _logger;
    /// <summary>
    /// Replaced by a new collection on each successful load and bound as the list's ItemsSource; it
    /// stays unset until a load succeeds.
    /// </summary>
    private ObservableCollection<TextCorrectionGroup> _groups;

    public TextCorrectionManagementWindow()
    {
        InitializeComponent();

        _textCorrectionService = TextCorrectionService.Shared;
        _logger = LoggerFactory.GetLogger("TextCorrectionManagementWindow");

        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// The stored switch state is read before the membership check, so a switch disabled for a
    /// non-member still shows that state.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // 加载功能开关状态
        FeatureToggle.IsChecked = _textCorrectionService.IsEnabled();

        // 更新会员状态和开关权限
        UpdateMembershipStatusAndToggle();

        // 加载分组列表
        await LoadGroupsAsync();
    }

    /// <summary>
    /// 更新会员状态显示和功能开关权限
    /// </summary>
    private void UpdateMembershipStatusAndToggle()
    {
        try
        {
            var authService = AuthService.Shared;
            var user = authService.CurrentUser;
            // Active is read only when Vip2 exists, so a signed-out user or a user without Vip2
            // counts as inactive instead of causing a null dereference.
            bool isVip2Active = user?.Vip2 != null && user.Vip2.Active;

            // 根据会员状态启用/禁用功能开关
            FeatureToggle.IsEnabled = isVip2Active;

            // There are three outcomes. An active membership shows its end date in grey, or the
            // unknown placeholder when EndTime is null. An inactive membership with an end date is
            // shown as expired in orange. Any other case, including no user, asks for membership.
            if (isVip2Active)
            {
                string endTime = user?.Vip2?.EndTime ?? "未知";
                MembershipStatusText.Text = $"会员有效期至 {endTime}";
                MembershipStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 160, 160));
            }
            else if (user?.Vip2 != null && !string.IsNullOrEmpty(user.Vip2.EndTime))
            {
                MembershipStatusText.Text = $"会员已于 {user.Vip2.EndTime} 过期";
                MembershipStatusText.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else
            {
                MembershipStatusText.Text = "此功能需要会员权限";
                MembershipStatusText.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }
        catch (Exception ex)
        {
            // On failure the no-membership text is shown, and the switch keeps whatever enabled
            // state it had when the exception was thrown.
            _logger.LogError($"[TextCorrection] 更新会员状态失败: {ex.Message}");
            MembershipStatusText.Text = "此功能需要会员权限";
            MembershipStatusText.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    private void FeatureToggle_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // An indeterminate switch, which is null, counts as off.
            var toggle = FeatureToggle.IsChecked ?? false;

            // 开启时校验会员
            if (toggle)
            {
                var authService = AuthService.Shared;
                var user = authService.CurrentUser;
                bool isVip2Active = user?.Vip2 != null && user.Vip2.Active;

                if (!isVip2Active)
                {
                    // The switch is set back to off and the return skips SetEnabled, so a refused
                    // attempt leaves the service's stored state unchanged.
                    FeatureToggle.IsChecked = false;
                    System.Windows.MessageBox.Show("智能优化功能仅限会员使用，请先开通会员。", "需要会员权限", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _logger.LogInfo("[TextCorrection] 启用失败：需要会员权限");
                    return;
                }
            }

            _textCorrectionService.SetEnabled(toggle);
            _logger.LogInfo($"[TextCorrection] 功能开关: {toggle}");
        }
        catch (Exception ex)
        {
            _logger.LogError($"[TextCorrection] 切换功能开关失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 加载分组列表
    /// </summary>
    private async System.Threading.Tasks.Task LoadGroupsAsync()
    {
        try
        {
            // Only the loading panel is visible while the request runs. Each path below hides it
            // again, ending with either the list or the empty panel shown.
            LoadingPanel.Visibility = Visibility.Visible;
            GroupListScrollViewer.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;

            _logger.LogInfo("[TextCorrectionManagement] 开始加载分组列表");

            // 获取分组列表
            var groups = await _textCorrectionService.GetGroupsAsync("windows");
            
            // A null result is treated as a failed fetch and produces a warning. An empty list is
            // a normal result that just shows the empty panel.
            if (groups == null)
            {
                _logger.LogError("[TextCorrectionManagement] 获取分组列表失败，可能未登录或网络错误");
                LoadingPanel.Visibility = Visibility.Collapsed;
                System.Windows.MessageBox.Show("获取分组列表失败，请检查您的网络连接或登录状态。", "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                EmptyPanel.Visibility = Visibility.Visible;
                return;
            }

            // A new collection is built and re-bound on every load, so groups removed on the
            // service side disappear from the view.
            _groups = new ObservableCollection<TextCorrectionGroup>(groups);
            GroupListBox.ItemsSource = _groups;

            _logger.LogInfo($"[TextCorrectionManagement] 成功加载 {groups.Count} 个分组");

            LoadingPanel.Visibility = Visibility.Collapsed;

            if (_groups.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                GroupListScrollViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                GroupListScrollViewer.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"[TextCorrectionManagement] 加载分组列表失败: {ex.Message}");
            // On an exception the empty panel is shown, as for a null result, so the area is not
            // blank.
            LoadingPanel.Visibility = Visibility.Collapsed;
            System.Windows.MessageBox.Show($"加载分组列表失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            EmptyPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// 创建新分组
    /// </summary>
    private async void CreateGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _logger.LogInfo("[TextCorrectionManagement] 打开创建分组对话框");

            // 打开编辑对话框
            var dialog = new TextCorrectionGroupEditDialog();
            // GroupData is read only when the dialog returns true; cancelling or closing the
            // dialog changes nothing.
            if (dialog.ShowDialog() == true)
            {
                var group = dialog.GroupData;
                _logger.LogInfo($"[TextCorrectionManagement] 创建分组: {group.Name}");

                // 保存到云端
                await _textCorrectionService.CreateGroupAsync(group.Name, group.Prompt, group.Apps, "windows");

                // 清除缓存以强制重新加载
                _textCorrectionService.InvalidateGroupsCache();

                // The message box is modal, so the reload starts only after the user dismisses it.
                System.Windows.MessageBox.Show("分组创建成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // 重新加载分组列表
                await LoadGroupsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"[TextCorrectionManagement] 创建分组失败: {ex.Message}");
            System.Windows.MessageBox.Show($"创建分组失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 编辑分组
    /// </summary>
    private async void EditGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var button = sender as System.Windows.Controls.Button;
            // The clicked button's Tag must hold its group; any other Tag makes the click do
            // nothing.
            var group = button?.Tag as TextCorrectionGroup;
            if (group == null) return;

            _logger.LogInfo($"[TextCorrectionManagement] 编辑分组: {group.Name}");

            // 打开编辑对话框
            var dialog = new TextCorrectionGroupEditDialog(group);
            if (dialog.ShowDialog() == true)
            {
                var updatedGroup = dialog.GroupData;
                _logger.LogInfo($"[TextCorrectionManagement] 更新分组: {updatedGroup.Name}");

                // 更新到云端
                await _textCorrectionService.UpdateGroupAsync(group.Id, updatedGroup.Name, updatedGroup.Prompt, updatedGroup.Apps);

                // 清除缓存以强制重新加载
                _textCorrectionService.InvalidateGroupsCache();

                System.Windows.MessageBox.Show("分组更新成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // 重新加载分组列表
                await LoadGroupsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"[TextCorrectionManagement] 编辑分组失败: {ex.Message}");
            System.Windows.MessageBox.Show($"编辑分组失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 删除分组
    /// </summary>
    private async void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var button = sender as System.Windows.Controls.Button;
            var group = button?.Tag as TextCorrectionGroup;
            if (group == null) return;

            // 预设分组不允许删除
            if (group.IsPreset)
            {
                System.Windows.MessageBox.Show("系统预设分组不能删除", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _logger.LogInfo($"[TextCorrectionManagement] 删除分组: {group.Name}");

            var result = System.Windows.MessageBox.Show($"确定要删除分组 \"{group.Name}\" 吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes leaves both the group and the list untouched.
            if (result == MessageBoxResult.Yes)
            {
                // 从云端删除
                await _textCorrectionService.DeleteGroupAsync(group.Id);

                // 清除缓存以强制重新加载
                _textCorrectionService.InvalidateGroupsCache();

                System.Windows.MessageBox.Show("分组删除成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // 重新加载分组列表
                await LoadGroupsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"[TextCorrectionManagement] 删除分组失败: {ex.Message}");
            System.Windows.MessageBox.Show($"删除分组失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 分组列表选择改变
    /// </summary>
    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// 关闭窗口
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
