using System;
using selnetor.Core.AudioManager;
using selnetor.Core.ConfigManager;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.Services
{
    /// <summary>
    /// 服务定位器：启动时取得程序的共享服务，退出时停止并释放它们
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly ILogger _logger = LoggerFactory.GetLogger("ServiceLocator");
        private static WpfHotkeyService? _hotkeyService;
        private static AudioRecorder? _audioRecorder;
        private static SoundEffectPlayer? _soundEffectPlayer;

        /// <summary>
        /// 加载设置并取得热键服务、录音器与音效播放器
        /// </summary>
        public static void Initialize()
        {
            _ = SettingsService.Shared;
            _audioRecorder = AudioRecorder.Shared;
            _soundEffectPlayer = SoundEffectPlayer.Shared;
            _hotkeyService = WpfHotkeyService.Instance;
            _logger.LogInfo("服务定位器初始化完成");
        }

        /// <summary>
        /// 停止并释放 Initialize 取得的服务；从不抛出
        /// </summary>
        public static void Cleanup()
        {
            Release(ref _hotkeyService, s => s.Dispose(), "热键服务");
            Release(ref _audioRecorder, r => r.Dispose(), "录音器");
            Release(ref _soundEffectPlayer, p => p.Dispose(), "音效播放器");
        }

        private static void Release<T>(ref T? service, Action<T> dispose, string name) where T : class
        {
            if (service == null)
                return;
            try
            {
                dispose(service);
                _logger.LogInfo($"{name}已释放");
            }
            catch (Exception ex)
            {
                _logger.LogError($"释放{name}失败: {ex.Message}");
            }
            service = null;
        }
    }
}
