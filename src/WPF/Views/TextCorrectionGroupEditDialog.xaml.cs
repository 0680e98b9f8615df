/*
 * Dialog for creating or editing a text-correction group, which holds a name, a prompt and a list
 * of apps picked through AppSelectorDialog. The parameterless constructor starts an empty app
 * list. The editing constructor chains to it, then fills the fields and replaces the list with a
 * copy of the group's apps. Text changes and list changes re-run validation, which enables Save
 * only when the name and prompt are non-blank and at least one app is listed. Save builds a new
 * group into GroupData and sets DialogResult true, so callers read GroupData after ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.Views
{
    public partial class TextCorrectionGroupEditDialog : Window
    {
        private readonly ILogger _logger;
        private readonly bool _isEditMode;
        /// <summary>
        /// Set only by the editing constructor; Save dereferences it whenever _isEditMode is true.
        /// </summary>
        private readonly TextCorrectionGroup? _originalGroup;
        /// <summary>
        /// Backs the list shown in AppListItemsControl; ValidateInput reads its count, so it is
        /// non-null from construction on.
        /// </summary>
        private ObservableCollection<TextCorrectionGroupApp> _apps;

        /// <summary>
        /// Stays null unless Save succeeds, so a cancelled dialog leaves it null.
        /// </summary>
        public TextCorrectionGroup? GroupData { get; private set; }

        /// <summary>
        /// 构造函数（新建模式）
        /// </summary>
        public TextCorrectionGroupEditDialog()
        {
            InitializeComponent();

            _logger = LoggerFactory.GetLogger("TextCorrectionGroupEditDialog");
            _isEditMode = false;

            TitleText.Text = "新建分组";

            // 初始化应用列表
            _apps = new ObservableCollection<TextCorrectionGroupApp>();
            AppListItemsControl.ItemsSource = _apps;
        }

        /// <summary>
        /// 构造函数（编辑模式）
        /// </summary>
        public TextCorrectionGroupEditDialog(TextCorrectionGroup group) : this()
        {
            // Runs after the parameterless constructor, so these values overwrite the mode and
            // title it set.
            _isEditMode = true;
            _originalGroup = group;

            TitleText.Text = "编辑分组";
            GroupNameTextBox.Text = group.Name;
            PromptTextBox.Text = group.Prompt;

            // 加载应用列表
            if (group.Apps != null && group.Apps.Count > 0)
            {
                // Copies the group's apps into a new collection, so adding or removing apps here
                // does not change group.Apps; with no apps, the empty collection from the other
                // constructor stays.
                _apps = new ObservableCollection<TextCorrectionGroupApp>(group.Apps);
                AppListItemsControl.ItemsSource = _apps;
            }

            // Validates once, so Save reflects the loaded values; a group with no apps opens with
            // Save disabled.
            ValidateInput();
        }

        /// <summary>
        /// 输入改变时验证
        /// </summary>
        private void Input_Changed(object sender, TextChangedEventArgs e)
        {
            ValidateInput();
        }

        /// <summary>
        /// 验证输入
        /// </summary>
        private void ValidateInput()
        {
            // E.g. name "Mail", a whitespace-only prompt and two apps gives false, because the
            // prompt is blank.
            bool isValid = !string.IsNullOrWhiteSpace(GroupNameTextBox.Text) &&
                          !string.IsNullOrWhiteSpace(PromptTextBox.Text) &&
                          _apps.Count > 0; // 至少需要一个应用

            SaveButton.IsEnabled = isValid;
        }

        /// <summary>
        /// 添加应用
        /// </summary>
        private void AddApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.LogInfo("[GroupEditDialog] 打开应用选择对话框");

                var dialog = new AppSelectorDialog();
                // Apps are added only when the selector returns true; an app whose AppId is
                // already listed is skipped, so picking it twice leaves one entry.
                if (dialog.ShowDialog() == true)
                {
                    // 添加选中的应用
                    foreach (var app in dialog.SelectedApps)
                    {
                        // 检查是否已存在
                        if (!_apps.Any(a => a.AppId == app.AppId))
                        {
                            _apps.Add(app);
                            _logger.LogInfo($"[GroupEditDialog] 添加应用: {app.AppName} ({app.AppId})");
                        }
                    }

                    ValidateInput();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GroupEditDialog] 添加应用失败: {ex.Message}");
                MessageBox.Show($"添加应用失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 移除应用
        /// </summary>
        private void RemoveApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each remove button carries its app in Tag; a missing or non-app Tag does
                // nothing, otherwise the entry equal to that object is removed.
                var button = sender as Button;
                var app = button?.Tag as TextCorrectionGroupApp;

                if (app != null)
                {
                    _apps.Remove(app);
                    _logger.LogInfo($"[GroupEditDialog] 移除应用: {app.AppName}");
                    ValidateInput();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GroupEditDialog] 移除应用失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Name and prompt are trimmed, and Apps is a snapshot list, so later changes to
                // _apps do not reach GroupData.
                GroupData = new TextCorrectionGroup
                {
                    // 编辑模式下保留原有ID，新建模式下id设为null（让服务器生成）
                    Id = _isEditMode ? _originalGroup!.Id : null,
                    Name = GroupNameTextBox.Text.Trim(),
                    Prompt = PromptTextBox.Text.Trim(),
                    Apps = _apps.ToList(),
                    IsPreset = _isEditMode ? _originalGroup!.IsPreset : false
                };

                _logger.LogInfo($"[GroupEditDialog] 保存分组: {GroupData.Name}");

                // A true result is what tells the caller that GroupData holds the saved group.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GroupEditDialog] 保存失败: {ex.Message}");
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False makes ShowDialog return false, and GroupData stays null.
            DialogResult = false;
            Close();
        }
    }
}
