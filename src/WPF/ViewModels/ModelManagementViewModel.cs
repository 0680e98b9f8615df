using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using selnetor.Core.ConfigManager;
using selnetor.Core.LocalASR;
using selnetor.Core.LocalASR.Management;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.ViewModels
{
    /// <summary>
    /// 本地模型管理视图模型：列出 models.json 中的模型，下载、删除并选择本地识别使用的模型
    /// </summary>
    public partial class ModelManagementViewModel : ViewModelBase
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly ILogger _logger = LoggerFactory.GetLogger("ModelManagementViewModel");
        private readonly AvailableModelsManager _modelsManager = AvailableModelsManager.Shared;

        /// <summary>
        /// 可下载的模型
        /// </summary>
        public ObservableCollection<ModelItemViewModel> Models { get; } = new ObservableCollection<ModelItemViewModel>();

        /// <summary>
        /// 状态消息
        /// </summary>
        [ObservableProperty]
        private string statusMessage = string.Empty;

        /// <summary>
        /// 下载模型命令
        /// </summary>
        public AsyncRelayCommand<ModelItemViewModel> DownloadCommand { get; }

        /// <summary>
        /// 删除模型命令
        /// </summary>
        public RelayCommand<ModelItemViewModel> DeleteCommand { get; }

        /// <summary>
        /// 使用模型命令
        /// </summary>
        public RelayCommand<ModelItemViewModel> UseModelCommand { get; }

        public ModelManagementViewModel()
        {
            DownloadCommand = new AsyncRelayCommand<ModelItemViewModel>(DownloadAsync,
                item => item is { IsDownloaded: false, IsDownloading: false });
            DeleteCommand = new RelayCommand<ModelItemViewModel>(Delete,
                item => item is { IsDownloaded: true, IsDownloading: false });
            UseModelCommand = new RelayCommand<ModelItemViewModel>(UseModel,
                item => item is { IsDownloaded: true, IsCurrent: false });

            string currentModelId = ConfigManager.Shared.GetString(
                ConfigManager.SettingsKeys.LocalASR.LOCAL_MODEL_ID, "sensevoice");
            foreach (var model in _modelsManager.GetAvailableModels())
            {
                Models.Add(new ModelItemViewModel(model)
                {
                    IsDownloaded = _modelsManager.IsModelDownloaded(model.Id),
                    IsCurrent = model.Id == currentModelId
                });
            }
        }

        /// <summary>
        /// 逐个下载模型文件到模型目录，按文件大小汇总进度
        /// </summary>
        private async Task DownloadAsync(ModelItemViewModel? item)
        {
            if (item == null) return;

            ClearError();
            item.IsDownloading = true;
            item.DownloadProgress = 0;
            RefreshCommands();
            var model = item.Model;
            string directory = _modelsManager.GetModelInstallPath(model.Id);
            _logger.LogInfo($"[ModelManagement] 开始下载模型 {model.Id} 到 {directory}");

            try
            {
                Directory.CreateDirectory(directory);
                double totalMB = model.Files.Sum(f => f.SizeMB);
                double doneMB = 0;
                foreach (var file in model.Files)
                {
                    string target = Path.Combine(directory, file.Name);
                    string partial = target + ".download";
                    using (var response = await _httpClient.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        long? length = response.Content.Headers.ContentLength;
                        await using var source = await response.Content.ReadAsStreamAsync();
                        await using var destination = File.Create(partial);
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer)) > 0)
                        {
                            await destination.WriteAsync(buffer.AsMemory(0, read));
                            received += read;
                            if (length > 0)
                            {
                                item.DownloadProgress = (doneMB + file.SizeMB * received / length.Value) * 100 / totalMB;
                            }
                        }
                    }
                    File.Move(partial, target, true);
                    doneMB += file.SizeMB;
                    item.DownloadProgress = doneMB * 100 / totalMB;
                    _logger.LogInfo($"[ModelManagement] 已下载 {file.Name}");
                }
                StatusMessage = $"{model.Name} 下载完成";
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ModelManagement] 下载模型 {model.Id} 失败: {ex.Message}");
                ShowError($"下载失败: {ex.Message}");
            }
            finally
            {
                item.IsDownloading = false;
                item.IsDownloaded = _modelsManager.IsModelDownloaded(model.Id);
                RefreshCommands();
            }
        }

        /// <summary>
        /// 删除已下载的模型（正在使用时先卸载）
        /// </summary>
        private void Delete(ModelItemViewModel? item)
        {
            if (item == null) return;

            ClearError();
            try
            {
                if (LocalASRService.Shared.GetCurrentModelId() == item.Model.Id)
                {
                    LocalASRService.Shared.UnloadModel();
                }
                string directory = _modelsManager.GetModelInstallPath(item.Model.Id);
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
                StatusMessage = $"{item.Model.Name} 已删除";
                _logger.LogInfo($"[ModelManagement] 已删除模型 {item.Model.Id}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ModelManagement] 删除模型 {item.Model.Id} 失败: {ex.Message}");
                ShowError($"删除失败: {ex.Message}");
            }
            item.IsDownloaded = _modelsManager.IsModelDownloaded(item.Model.Id);
            RefreshCommands();
        }

        /// <summary>
        /// 把模型设为本地识别使用的模型；已加载的其他模型会被卸载，下次识别时加载新模型
        /// </summary>
        private void UseModel(ModelItemViewModel? item)
        {
            if (item == null) return;

            ConfigManager.Shared.SetString(ConfigManager.SettingsKeys.LocalASR.LOCAL_MODEL_ID, item.Model.Id);
            // 设置面板保存时会把 CurrentSettings.LocalModelId 写回配置，需同步，否则选择被覆盖
            SettingsService.Shared.CurrentSettings.LocalModelId = item.Model.Id;
            string? loadedModelId = LocalASRService.Shared.GetCurrentModelId();
            if (loadedModelId != null && loadedModelId != item.Model.Id)
            {
                LocalASRService.Shared.UnloadModel();
            }
            foreach (var model in Models)
            {
                model.IsCurrent = model == item;
            }
            StatusMessage = $"本地识别已使用 {item.Model.Name}";
            _logger.LogInfo($"[ModelManagement] 当前模型: {item.Model.Id}");
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            DownloadCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
            UseModelCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// 模型列表中的一项
    /// </summary>
    public partial class ModelItemViewModel : ObservableObject
    {
        /// <summary>
        /// 模型信息
        /// </summary>
        public AvailableModel Model { get; }

        /// <summary>
        /// 是否已下载
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool isDownloaded;

        /// <summary>
        /// 是否正在下载
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool isDownloading;

        /// <summary>
        /// 下载进度（0-100）
        /// </summary>
        [ObservableProperty]
        private double downloadProgress;

        /// <summary>
        /// 是否为本地识别当前使用的模型
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool isCurrent;

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText => IsDownloading ? "下载中" : !IsDownloaded ? "未下载" : IsCurrent ? "使用中" : "已下载";

        public ModelItemViewModel(AvailableModel model)
        {
            Model = model;
        }
    }
}
