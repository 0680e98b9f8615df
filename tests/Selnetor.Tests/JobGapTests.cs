using selnetor.Core.ConfigManager;
using Selnetor.WPF.ViewModels;
using Xunit;
using Keys = selnetor.Core.ConfigManager.ConfigManager.SettingsKeys.LocalASR;

namespace Selnetor.Tests
{
    public class JobGapTests : IDisposable
    {
        private readonly ConfigSnapshot _snapshot = new ConfigSnapshot();

        public void Dispose()
        {
            _snapshot.Dispose();
            SettingsService.Shared.CurrentSettings.LoadFromConfig();
        }

        [Fact]
        public void ModelChosenInTheModelWindowSurvivesSavingTheSettingsPanel()
        {
            ConfigManager.Shared.SetString(Keys.LOCAL_MODEL_ID, "another-model");
            SettingsService.Shared.LoadSettings();

            var vm = new ModelManagementViewModel();
            vm.UseModelCommand.Execute(vm.Models.Single(m => m.Model.Id == "sensevoice"));
            Assert.True(SettingsService.Shared.SaveSettings());

            Assert.Equal("sensevoice", ConfigManager.Shared.GetString(Keys.LOCAL_MODEL_ID));
        }
    }
}
