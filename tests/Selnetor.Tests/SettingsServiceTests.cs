/*
 * Exercises SettingsService against the shared ConfigManager. Tests set values either in config or
 * on the settings model, call load, save, import, export or backup, and then check the other side,
 * sometimes through a fresh ConfigSnapshot.Reload read. Both services are process-wide singletons.
 * Each xUnit test instance therefore creates its own ConfigSnapshot, and Dispose runs after every
 * test before the shared state passes to the next one.
 */
using selnetor.Core.ConfigManager;
using Xunit;

namespace Selnetor.Tests
{
    public class SettingsServiceTests : IDisposable
    {
        private readonly ConfigManager _config = ConfigManager.Shared;
        private readonly SettingsService _service = SettingsService.Shared;
        private readonly ConfigSnapshot _snapshot = new ConfigSnapshot();

        /// <summary>
        /// The order matters here: the snapshot is disposed first, and then the shared model
        /// reloads from config. That way, values a test wrote straight onto CurrentSettings, as the
        /// reflection test does, do not leak into later tests.
        /// </summary>
        public void Dispose()
        {
            _snapshot.Dispose();
            _service.CurrentSettings.LoadFromConfig();
        }

        [Fact]
        public void LoadReadsConfigAndRepairsAnEmptyOutputLanguage()
        {
            _config.SetMaxRecordingDuration(120);
            _config.SetOutputLanguage("");
            _config.SetValue("/selnetor/ai_assistant/mock_mode", "true");

            // Load replaces the empty output language with "default". The last assertion reads
            // config back through a new snapshot, which checks that the repair reached storage and
            // was not only kept in the model.
            _service.LoadSettings();

            Assert.Equal(120, _service.CurrentSettings.MaxRecordingDuration);
            Assert.True(_service.CurrentSettings.AIAssistantMockMode);
            Assert.Equal("default", _service.CurrentSettings.OutputLanguage);
            Assert.Equal("default", ConfigSnapshot.Reload().GetOutputLanguage());
        }

        [Fact]
        public void LoadTakesTheHotkeyTypeThatConfigStored()
        {
            // The value goes in as ConfigManager.HotkeyType and is read back from the model as
            // HotkeyType, so this checks that load carries LeftAlt across.
            _config.SetRecordingHotkeyType(ConfigManager.HotkeyType.LeftAlt);

            _service.LoadSettings();

            Assert.Equal(HotkeyType.LeftAlt, _service.CurrentSettings.RecordingHotkeyType);
        }

        [Fact]
        public void SavedSettingsLoadBackFromAppJson()
        {
            // Values are boxed objects, so each must have its property's exact type. SetValue
            // throws otherwise, and the later Assert.Equal uses object equality, where an int 45
            // is not equal to a long 45.
            var values = new Dictionary<string, object>
            {
                ["DeviceId"] = "device-1", ["LaunchAtLogin"] = true, ["UserId"] = "user-1", ["UserName"] = "name",
                ["GlobalHotkey"] = "LeftAlt", ["EnableMiddleMouseRecording"] = true, ["FloatingWindowPosition"] = "TopLeft",
                ["EnableSoundEffects"] = false, ["MaxRecordingDuration"] = 45, ["OutputLanguage"] = "english",
                ["RecognitionLanguageCode"] = "en", ["EnableDebugPopup"] = true, ["CurrentQasrType"] = "local",
                ["EnableOverOver"] = false, ["OverOverKeyType"] = "ctrl_enter", ["AssistantHotkey"] = "CtrlAlt",
                ["AIAssistantMockMode"] = true, ["UseLocalASR"] = true, ["LocalModelId"] = "paraformer",
            };
            foreach (var (name, value) in values)
                typeof(SettingsModel).GetProperty(name)!.SetValue(_service.CurrentSettings, value);

            Assert.True(_service.SaveSettings());

            var reloaded = ConfigSnapshot.Reload();
            // The live config's export must equal the export of a fresh read from storage, which
            // shows SaveSettings wrote everything the config holds.
            Assert.Equal(_config.ExportSettings(), reloaded.ExportSettings());
            // The mock-mode flag is stored under its path as the string "true".
            Assert.Equal("true", reloaded.GetValue<string>("/selnetor/ai_assistant/mock_mode"));
            var loaded = new SettingsModel();
            loaded.LoadFromConfig();
            foreach (var (name, value) in values)
                Assert.Equal(value, typeof(SettingsModel).GetProperty(name)!.GetValue(loaded));
        }

        [Fact]
        public void ImportRestoresAnExportedFileAndRejectsBadFiles()
        {
            string file = Path.Combine(Path.GetTempPath(), $"selnetor-settings-{Guid.NewGuid():N}.json");
            try
            {
                _config.SetOutputLanguage("english");
                Assert.True(_service.ExportSettings(file));

                // Changing config and reloading puts "japanese" in the model, so the import has a
                // real difference to undo.
                _config.SetOutputLanguage("japanese");
                _service.LoadSettings();
                Assert.True(_service.ImportSettings(file));
                Assert.Equal("english", _service.CurrentSettings.OutputLanguage);
                Assert.Equal("english", _config.GetOutputLanguage());

                // A missing path and a file that is not JSON both return false instead of
                // throwing, and the model keeps the value imported before.
                Assert.False(_service.ImportSettings(file + ".missing"));
                File.WriteAllText(file, "not json");
                Assert.False(_service.ImportSettings(file));
                Assert.Equal("english", _service.CurrentSettings.OutputLanguage);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BackupWritesTheConfigIntoUserData()
        {
            _config.SetUserName("backup-user");

            // The backup goes directly into the user data folder and is named with an eight-digit
            // and a six-digit stamp. Its content must be exactly the ExportConfig text.
            string path = _service.BackupSettings();
            try
            {
                Assert.Equal(StorageManager.Shared.GetUserDataPath(), Path.GetDirectoryName(path));
                Assert.Matches(@"^selnetor_settings_backup_\d{8}_\d{6}\.json$", Path.GetFileName(path));
                Assert.Equal(_config.ExportConfig(), File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
