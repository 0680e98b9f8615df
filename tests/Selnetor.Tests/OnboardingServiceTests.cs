/*
 * Checks that OnboardingService.Instance.CompleteOnboarding stores the shown flag only when
 * dontShowAgain is true. Starting from false, the shared config's GetHasShownOnboarding must end
 * equal to the argument. The original flag is written back in finally so the shared config is left
 * as it was found.
 */
using selnetor.Core.ConfigManager;
using Selnetor.WPF.Services;
using Xunit;

namespace Selnetor.Tests
{
    public class OnboardingServiceTests
    {
        // “不再提示”写入配置，以后启动不再显示；“我知道了”只结束本次，下次启动仍显示
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlyDontShowAgainKeepsTheOverlayFromShowingNextStart(bool dontShowAgain)
        {
            var config = ConfigManager.Shared;
            bool previous = config.GetHasShownOnboarding();
            try
            {
                config.SetHasShownOnboarding(false);

                OnboardingService.Instance.CompleteOnboarding(dontShowAgain);

                Assert.Equal(dontShowAgain, config.GetHasShownOnboarding());
            }
            finally
            {
                config.SetHasShownOnboarding(previous);
            }
        }
    }
}
