/*
 * Exercises ConfigManager.Shared against its app.json persistence. Each test opens a
 * ConfigSnapshot before changing anything, and disposing it clears the shared instance and imports
 * the saved JSON back, so later tests see the earlier state. Persistence is checked by asking
 * ConfigSnapshot.Reload for a second instance and comparing its getters, or its whole export, with
 * the shared one. The remaining tests cover per-getter defaults for absent keys, import as a
 * merge, backup and restore through a temp file, failure results for bad input, and
 * ResetToDefaults.
 */
using selnetor.Core.ConfigManager;
using Xunit;
using Keys = selnetor.Core.ConfigManager.ConfigManager.SettingsKeys;

namespace Selnetor.Tests
{
    /// <summary>
    /// 保存 ConfigManager.Shared 的全部配置，Dispose 时原样写回（内存与 app.json）
    /// </summary>
    internal sealed class ConfigSnapshot : IDisposable
    {
        /// <summary>
        /// Field initializers run at construction, which is when the using declaration executes, so
        /// this records the state before the test's first change.
        /// </summary>
        private readonly string _json = ConfigManager.Shared.ExportSettings();

        public void Dispose()
        {
            // Clearing before the import drops any keys the test added that the snapshot JSON does
            // not contain.
            ConfigManager.Shared.Clear();
            ConfigManager.Shared.ImportSettings(_json);
        }

        /// <summary>像重启程序一样，从 Storage/Config/app.json 新建一个 ConfigManager</summary>
        public static ConfigManager Reload() => (ConfigManager)Activator.CreateInstance(typeof(ConfigManager), nonPublic: true)!;
    }

    public class ConfigManagerTests
    {
        /// <summary>
        /// Every test works on the one shared instance, so each wraps its changes in a
        /// ConfigSnapshot.
        /// </summary>
        private readonly ConfigManager _config = ConfigManager.Shared;

        [Fact]
        public void ValuesSurviveAReloadOfAppJson()
        {
            using var _ = new ConfigSnapshot();
            _config.SetMaxRecordingDuration(77);
            _config.SetEnableSoundEffects(false);
            _config.SetOutputLanguage("english");
            _config.SetDouble("/tests/config/opacity", 0.25);
            _config.SetRecordingHotkeyType(ConfigManager.HotkeyType.CapsLock);
            // Setting an empty token after a real one must leave no token at all: the reloaded
            // instance returns null, not an empty string.
            _config.SetJWTToken("jwt-token");
            _config.SetJWTToken("");

            var reloaded = ConfigSnapshot.Reload();

            Assert.Equal(77, reloaded.GetMaxRecordingDuration());
            Assert.False(reloaded.GetEnableSoundEffects());
            Assert.Equal("english", reloaded.GetOutputLanguage());
            // Written as a double and read back as a float; 0.25 is exact in both types, so plain
            // equality holds.
            Assert.Equal(0.25f, reloaded.GetFloat("/tests/config/opacity"));
            Assert.Equal(ConfigManager.HotkeyType.CapsLock, reloaded.GetRecordingHotkeyType());
            Assert.Null(reloaded.GetJWTToken());
            // Beyond the sampled getters, the full exported JSON must match, so any key that fails
            // to round-trip through app.json shows up here.
            Assert.Equal(_config.ExportSettings(), reloaded.ExportSettings());
        }

        /// <summary>
        /// 存入 app.json 的值（JSON 片段，null 表示键不存在）按 int 读取，默认值 7
        /// </summary>
        [Theory]
        [InlineData(null, 7)]
        [InlineData("50", 50)]
        [InlineData("3000000000", 7)]
        public void AbsentOrUnconvertibleValuesGiveTheDefault(string? storedJson, int expected)
        {
            using var _ = new ConfigSnapshot();
            const string key = "/tests/config/probe";
            // Removing the key first makes the null case really read an absent key, even if one
            // was left behind earlier.
            _config.RemoveValue(key);
            if (storedJson != null)
                Assert.True(_config.ImportSettings($"{{\"{key}\": {storedJson}}}"));

            // 3000000000 exceeds int.MaxValue (2147483647), so GetInt returns the supplied default
            // 7 instead of a value. 50 fits and comes back as stored.
            Assert.Equal(expected, ConfigSnapshot.Reload().GetInt(key, 7));
        }

        [Fact]
        public void GettersFallBackToTheirOwnDefaultsForAbsentKeys()
        {
            using var _ = new ConfigSnapshot();
            // After Clear no key exists, so each getter below returns its own built-in default.
            // GetOutputLanguage gives "simplified" here, while ResetToDefaults writes "default".
            _config.Clear();

            Assert.Equal(50, _config.GetMaxRecordingDuration());
            Assert.Equal("RightCtrl", _config.GetShotkeyStart());
            Assert.Equal("simplified", _config.GetOutputLanguage());
            Assert.Equal("YOUR_TENCENT_CLOUD_SECRET_KEY", _config.GetTencentCloudSecretKey());
            Assert.Null(_config.GetJWTToken());
            Assert.Equal("", _config.GetUserId());
            // UseRealtimeRecognition follows the QASR type: with no type stored it is true, and
            // setting "local" turns it false.
            Assert.True(_config.UseRealtimeRecognition);
            _config.SetCurrentQASRType("local");
            Assert.False(_config.UseRealtimeRecognition);
        }

        [Fact]
        public void ImportMergesAnExportAndBackupRestoresIt()
        {
            using var _ = new ConfigSnapshot();
            // A new Guid per run keeps the backup name unique, and the finally block deletes the
            // file.
            string backup = Path.Combine(Path.GetTempPath(), $"selnetor-config-{Guid.NewGuid():N}.json");
            try
            {
                _config.SetUserName("before");
                _config.SetMaxRecordingDuration(90);
                // The export and the backup both capture name "before" and duration 90.
                string exported = _config.ExportConfig();
                Assert.True(_config.BackupSettings(backup));

                _config.SetUserName("after");
                _config.SetMaxRecordingDuration(10);
                _config.SetString("/tests/config/added", "kept");

                // The import overwrites the exported keys but keeps /tests/config/added, which the
                // export never contained, so importing merges rather than replaces.
                Assert.True(_config.ImportConfig(exported));
                Assert.Equal("before", _config.GetUserName());
                Assert.Equal(90, _config.GetMaxRecordingDuration());
                Assert.Equal("kept", _config.GetString("/tests/config/added"));

                _config.SetUserName("after");
                Assert.True(_config.RestoreSettings(backup));
                // Checked through a reloaded instance, which shows the restore reached app.json
                // and not only memory.
                Assert.Equal("before", ConfigSnapshot.Reload().GetUserName());

                // Malformed JSON, a JSON null and a missing backup file all return false, while
                // ImportSettingsFromFile throws instead. None of these failures changes the stored
                // user name.
                Assert.False(_config.ImportSettings("not json"));
                Assert.False(_config.ImportSettings("null"));
                Assert.False(_config.RestoreSettings(backup + ".missing"));
                Assert.Throws<FileNotFoundException>(() => _config.ImportSettingsFromFile(backup + ".missing"));
                Assert.Equal("before", _config.GetUserName());
            }
            finally
            {
                File.Delete(backup);
            }
        }

        [Fact]
        public void ResetToDefaultsReplacesEverySettingWithTheDefaults()
        {
            using var _ = new ConfigSnapshot();
            _config.SetJWTToken("jwt-token");
            _config.SetMaxRecordingDuration(120);
            _config.SetCurrentQASRType("local");
            _config.SetOutputLanguage("english");

            _config.ResetToDefaults();

            var reloaded = ConfigSnapshot.Reload();
            foreach (var config in new[] { _config, reloaded })
            {
                // ResetToDefaults removes the token key outright, and the live instance and the
                // reloaded one must agree on every default.
                Assert.False(config.ContainsKey(Keys.JWT));
                Assert.Equal(50, config.GetMaxRecordingDuration());
                Assert.True(config.UseRealtimeRecognition);
                Assert.Equal("default", config.GetOutputLanguage());
                Assert.Equal("RightCtrl", config.GetShotkeyStart());
                Assert.True(config.GetEnableSoundEffects());
                Assert.Equal(16000, config.GetAudioBitRate());
                Assert.Equal("standard", config.GetSettings().RecognitionMode);
            }
        }
    }
}
