/*
 * Manages a list of hotwords stored through HotwordService.Shared: it loads the list when
 * constructed, adds a hotword with a weight picked by index, and deletes one after a Yes/No
 * confirmation, with at most 50 entries. The placeholder text lives in NewHotwordText itself and
 * the focus commands swap it in and out, so every validity check treats that exact string as empty
 * input. After a successful add the whole list is reloaded from the service, while a delete
 * removes the item locally. CanAddHotword is a derived flag recomputed by UpdateCanAddHotword
 * whenever the text, the adding state or the list size changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using selnetor.Services.HotwordService;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.ViewModels
{
    /// <summary>
    /// 热词管理视图模型
    /// </summary>
    public partial class HotwordsViewModel : ObservableObject
    {
        #region 常量和字段

        /// <summary>
        /// 热词最大数量限制
        /// </summary>
        private const int MAX_HOTWORDS = 50;

        /// <summary>
        /// Named logger used for load, add, delete and clear outcomes; failures are logged with
        /// only the exception message.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Shared service instance that every load, add and delete call goes through.
        /// </summary>
        private readonly HotwordService _hotwordService;

        #endregion

        #region 可观察属性

        /// <summary>
        /// 热词列表
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<HotwordItemViewModel> hotwords;

        /// <summary>
        /// 新热词文本
        /// </summary>
        [ObservableProperty]
        private string newHotwordText;

        /// <summary>
        /// 选中的权重索引（0=低，1=中，2=高）
        /// </summary>
        [ObservableProperty]
        private int selectedWeightIndex = 1; // 默认为中

        /// <summary>
        /// 权重选项列表
        /// </summary>
        public ObservableCollection<string> WeightOptions { get; }

        /// <summary>
        /// 热词输入框占位符
        /// </summary>
        [ObservableProperty]
        private string hotwordPlaceholder = "请输入热词";

        /// <summary>
        /// 是否处于焦点状态
        /// </summary>
        [ObservableProperty]
        private bool isHotwordInputFocused;

        /// <summary>
        /// 是否正在添加热词
        /// </summary>
        [ObservableProperty]
        private bool isAddingHotword;

        /// <summary>
        /// 状态消息
        /// </summary>
        [ObservableProperty]
        private string statusMessage;

        /// <summary>
        /// 热词列表标题（包含数量）
        /// </summary>
        [ObservableProperty]
        private string hotwordCountText;

        /// <summary>
        /// 是否可以添加热词
        /// </summary>
        [ObservableProperty]
        private bool canAddHotword;

        #endregion

        #region 命令属性

        /// <summary>
        /// 添加热词命令
        /// </summary>
        public ICommand AddHotwordCommand { get; }

        /// <summary>
        /// 删除热词命令
        /// </summary>
        public ICommand DeleteHotwordCommand { get; }

        /// <summary>
        /// 刷新命令
        /// </summary>
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// 热词输入框获得焦点命令
        /// </summary>
        public ICommand HotwordInputFocusCommand { get; }

        /// <summary>
        /// 热词输入框失去焦点命令
        /// </summary>
        public ICommand HotwordInputLostFocusCommand { get; }

        #endregion

        #region 构造函数

        /// <summary>
        /// The initial load runs fire-and-forget, and LoadHotwordsAsync catches its own errors into
        /// StatusMessage. It also uses Application.Current.Dispatcher, so a running WPF application
        /// is required.
        /// </summary>
        public HotwordsViewModel()
        {
            _logger = LoggerFactory.GetLogger("HotwordsViewModel");
            _hotwordService = HotwordService.Shared;

            // 初始化集合
            Hotwords = new ObservableCollection<HotwordItemViewModel>();
            // The order of these options matches the indices 0 to 2 that GetWeightValue maps to
            // weights.
            WeightOptions = new ObservableCollection<string> { "低", "中", "高" };

            // 初始化命令
            AddHotwordCommand = new AsyncRelayCommand(AddHotwordAsync);
            // The command parameter is the item to delete, usually bound from the row that raised
            // it.
            DeleteHotwordCommand = new AsyncRelayCommand<HotwordItemViewModel>(DeleteHotwordAsync);
            RefreshCommand = new AsyncRelayCommand(LoadHotwordsAsync);
            HotwordInputFocusCommand = new RelayCommand(OnHotwordInputFocus);
            HotwordInputLostFocusCommand = new RelayCommand(OnHotwordInputLostFocus);

            // 加载初始数据
            _ = LoadHotwordsAsync();
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 更新是否可以添加状态
        /// </summary>
        private void UpdateCanAddHotword()
        {
            // For example, text "abc" with 49 items and no add in progress gives true, while the
            // same text with 50 items gives false. The placeholder string counts as no input.
            CanAddHotword = !IsAddingHotword && 
                           Hotwords.Count < MAX_HOTWORDS && 
                           !string.IsNullOrWhiteSpace(NewHotwordText) &&
                           NewHotwordText != "请输入热词";
        }

        /// <summary>
        /// 更新热词列表标题
        /// </summary>
        private void UpdateHotwordCountText()
        {
            // For example, 12 items show as "(12/50)" after the label.
            HotwordCountText = $"热词列表 ({Hotwords.Count}/{MAX_HOTWORDS})";
        }

        /// <summary>
        /// 处理热词输入框获得焦点
        /// </summary>
        private void OnHotwordInputFocus()
        {
            // This is the only writer of IsHotwordInputFocused.
            IsHotwordInputFocused = true;
            
            // 如果当前是占位符文本，清空它
            if (NewHotwordText == "请输入热词")
            {
                // Clears the placeholder so the user starts typing into an empty box; real text
                // the user entered earlier is kept.
                NewHotwordText = string.Empty;
            }
        }

        /// <summary>
        /// 处理热词输入框失去焦点
        /// </summary>
        private void OnHotwordInputLostFocus()
        {
            IsHotwordInputFocused = false;
            
            // 如果输入框为空，恢复占位符文本
            if (string.IsNullOrWhiteSpace(NewHotwordText))
            {
                // Whitespace-only input is also replaced by the placeholder, which makes
                // CanAddHotword false through OnNewHotwordTextChanged.
                NewHotwordText = "请输入热词";
            }
        }

        #endregion

        #region 热词管理

        /// <summary>
        /// 加载热词列表
        /// </summary>
        private async Task LoadHotwordsAsync()
        {
            try
            {
                // If this call throws, the existing Hotwords stay unchanged and only StatusMessage
                // reports the failure.
                var hotwordList = await _hotwordService.GetHotwordListAsync();
                
                // 在UI线程更新集合
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The list is rebuilt from scratch, and a null result from the service leaves
                    // it empty.
                    Hotwords.Clear();
                    if (hotwordList != null)
                    {
                        foreach (var hotword in hotwordList)
                        {
                            // WeightDisplay comes from the stored weight, so any weight other than
                            // 8 or 100 shows as the middle option.
                            Hotwords.Add(new HotwordItemViewModel
                            {
                                Text = hotword.Text,
                                Weight = hotword.Weight,
                                WeightDisplay = GetWeightDisplay(hotword.Weight)
                            });
                        }
                    }
                    UpdateHotwordCountText();
                });

                // Runs after the dispatcher work completes, so the logged count is the rebuilt
                // one.
                _logger.LogInfo($"加载热词列表成功，共 {Hotwords.Count} 个热词");
            }
            catch (Exception ex)
            {
                _logger.LogError($"加载热词列表失败: {ex.Message}");
                StatusMessage = "加载热词列表失败";
            }
        }

        /// <summary>
        /// 添加热词
        /// </summary>
        private async Task AddHotwordAsync()
        {
            try
            {
                // Trims the text and tolerates null. A padded entry such as "  abc " is validated
                // and sent as "abc".
                var hotwordText = NewHotwordText?.Trim();
                
                if (string.IsNullOrEmpty(hotwordText) || hotwordText == "请输入热词")
                {
                    StatusMessage = "请输入热词内容";
                    return;
                }

                // The limit is measured in string Length, meaning UTF-16 code units, so 30
                // characters pass and 31 are rejected.
                if (hotwordText.Length > 30)
                {
                    StatusMessage = "热词长度不能超过10个汉字的长度";
                    return;
                }

                // The command has no can-execute predicate and runs whatever CanAddHotword says,
                // so these checks are the real guard against bad input.
                if (Hotwords.Count >= MAX_HOTWORDS)
                {
                    StatusMessage = $"热词数量不能超过{MAX_HOTWORDS}个";
                    return;
                }

                // 检查是否重复
                if (Hotwords.Any(h => h.Text.Equals(hotwordText, StringComparison.OrdinalIgnoreCase)))
                {
                    // Reached when an existing item's Text matches while ignoring case, for
                    // example "ABC" against "abc".
                    StatusMessage = "该热词已存在";
                    return;
                }

                // Set before the service call so the add button state turns off while the request
                // is pending. IsAddingHotword has no change handler, so UpdateCanAddHotword is
                // called explicitly.
                IsAddingHotword = true;
                UpdateCanAddHotword();

                // 获取权重值
                var weightValue = GetWeightValue(SelectedWeightIndex);

                // 调用API添加热词
                var success = await _hotwordService.AddHotwordAsync(hotwordText, weightValue);

                // On success the list is reloaded from the service rather than inserted locally,
                // so it shows what the service actually stored. Setting NewHotwordText back to the
                // placeholder then triggers OnNewHotwordTextChanged.
                if (success)
                {
                    // 重新加载热词列表
                    await LoadHotwordsAsync();

                    // 清空输入
                    NewHotwordText = "请输入热词";
                    // Restores the default index 1, which GetWeightValue maps to 10.
                    SelectedWeightIndex = 1; // 重置为中等权重
                    // A false result keeps the input so the user can retry.
                    StatusMessage = "热词添加成功，约4小时后生效";

                    _logger.LogInfo($"热词添加成功: {hotwordText}");
                }
                else
                {
                    StatusMessage = "热词添加失败，请重试";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"添加热词失败: {ex.Message}");
                StatusMessage = "添加热词失败";
            }
            finally
            {
                // Also runs after the early validation returns, which never set the flag, so there
                // it only recomputes CanAddHotword.
                IsAddingHotword = false;
                UpdateCanAddHotword();
            }
        }

        /// <summary>
        /// 删除热词
        /// </summary>
        private async Task DeleteHotwordAsync(HotwordItemViewModel hotword)
        {
            // A null parameter is ignored without showing the confirmation dialog.
            if (hotword == null) return;

            // 确认删除
            var result = MessageBox.Show(
                $"确定要删除热词 \"{hotword.Text}\" 吗？",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, cancels without calling the
            // service.
            if (result != MessageBoxResult.Yes)
                return;

            // IsDeleting marks the row as pending. It is reset on failure or exception, and left
            // set on success because the item is removed.
            try
            {
                // 设置删除状态
                hotword.IsDeleting = true;

                // 调用API删除热词
                var success = await _hotwordService.DeleteHotwordAsync(hotword.Text, hotword.Weight);

                if (success)
                {
                    // 在UI线程更新集合
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Removes the item by reference, then refreshes the count and
                        // CanAddHotword, since a removal can free a slot below the cap.
                        Hotwords.Remove(hotword);
                        UpdateHotwordCountText();
                        UpdateCanAddHotword();
                    });

                    StatusMessage = "热词删除成功";
                    // The log and status are set only after the collection update has completed on
                    // the UI thread.
                    _logger.LogInfo($"热词删除成功: {hotword.Text}");
                }
                else
                {
                    StatusMessage = "热词删除失败，请重试";
                    hotword.IsDeleting = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"删除热词失败: {ex.Message}");
                StatusMessage = "删除热词失败";
                hotword.IsDeleting = false;
            }
        }

        /// <summary>
        /// 根据索引获取权重值
        /// </summary>
        private int GetWeightValue(int index)
        {
            // For example, index 2 gives 100. An out-of-range index such as -1 falls back to 10.
            return index switch
            {
                0 => 8,                              // 低权重
                1 => 10,                             // 中等权重
                2 => 100,                            // 高权重
                _ => 10                              // 默认中等权重
            };
        }

        /// <summary>
        /// 根据权重值获取显示文本
        /// </summary>
        private string GetWeightDisplay(int weight)
        {
            // Reverses GetWeightValue for 8 and 100. Both 10 and any unexpected weight display as
            // the middle option.
            return weight switch
            {
                8 => "低",
                100 => "高",
                _ => "中"
            };
        }

        /// <summary>
        /// 清空热词数据
        /// </summary>
        public void ClearHotwordsData()
        {
            // Resets only local state and never calls the service. Invoke is synchronous, so the
            // caller waits until the UI thread has applied the reset.
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Hotwords.Clear();
                    // Restores the same placeholder the focus handler expects, so the next focus
                    // clears it.
                    NewHotwordText = "请输入热词";
                    SelectedWeightIndex = 1; // 重置为中等权重
                    StatusMessage = "";
                    UpdateHotwordCountText();
                    UpdateCanAddHotword();
                });

                _logger.LogInfo("热词数据已清空");
            }
            catch (Exception ex)
            {
                _logger.LogError($"清空热词数据失败: {ex.Message}");
            }
        }

        #endregion

        #region 属性变更处理

        /// <summary>
        /// 热词列表变化时更新计数
        /// </summary>
        partial void OnHotwordsChanged(ObservableCollection<HotwordItemViewModel> value)
        {
            // Fires only when the Hotwords property is replaced, not on Add or Remove, which is
            // why the delete and load paths update the count themselves.
            UpdateHotwordCountText();
            UpdateCanAddHotword();
        }

        /// <summary>
        /// 新热词文本变化时更新添加状态
        /// </summary>
        partial void OnNewHotwordTextChanged(string value)
        {
            // Keeps CanAddHotword in step with typing and with the placeholder swaps made by the
            // focus handlers.
            UpdateCanAddHotword();
        }


        #endregion
    }

    /// <summary>
    /// 热词项视图模型
    /// </summary>
    public partial class HotwordItemViewModel : ObservableObject
    {
        /// <summary>
        /// 热词文本
        /// </summary>
        [ObservableProperty]
        private string text;

        /// <summary>
        /// 权重值
        /// </summary>
        [ObservableProperty]
        private int weight;

        /// <summary>
        /// 权重显示文本
        /// </summary>
        [ObservableProperty]
        private string weightDisplay;

        /// <summary>
        /// 是否正在删除
        /// </summary>
        [ObservableProperty]
        private bool isDeleting;
    }
}
