using System;
using selnetor.Core.ConfigManager;
using selnetor.Utils.Logger;
using Selnetor.WPF.Views;

namespace Selnetor.WPF.Services
{
    /// <summary>
    /// 新用户引导服务：启动时，只要用户没有选择“不再提示”，就显示引导遮罩
    /// </summary>
    public class OnboardingService
    {
        private static readonly Lazy<OnboardingService> _instance = new Lazy<OnboardingService>(() => new OnboardingService());

        /// <summary>
        /// 全局唯一实例
        /// </summary>
        public static OnboardingService Instance => _instance.Value;

        private readonly ILogger _logger = LoggerFactory.GetLogger("OnboardingService");

        private OnboardingService()
        {
        }

        /// <summary>
        /// 启动时调用：配置中尚未记录“不再提示”时显示引导遮罩（悬浮窗显示之后调用）
        /// </summary>
        public void ShowIfNeeded()
        {
            if (ConfigManager.Shared.GetHasShownOnboarding())
            {
                return;
            }

            _logger.LogInfo("显示新用户引导");
            new OnboardingOverlayWindow().Show();
        }

        /// <summary>
        /// 结束引导；dontShowAgain 为 true 时写入配置，以后启动不再显示，否则只结束本次
        /// </summary>
        public void CompleteOnboarding(bool dontShowAgain)
        {
            if (dontShowAgain)
            {
                ConfigManager.Shared.SetHasShownOnboarding(true);
            }

            _logger.LogInfo($"新用户引导已结束，不再提示: {dontShowAgain}");
        }
    }
}
