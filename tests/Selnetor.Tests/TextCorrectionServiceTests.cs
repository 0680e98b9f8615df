/*
 * Drives the shared TextCorrectionService through group create, list, update and delete,
 * app-to-group matching, its group cache and its enabled switch in config. Through IAsyncLifetime,
 * each test first logs in a new StubSession and clears the group cache. Afterwards the cache is
 * cleared again and the session disposed, so no cached groups carry over between tests.
 */
using selnetor.Core.ConfigManager;
using selnetor.Models.APIModels;
using selnetor.Services.TextCorrectionService;
using Xunit;

namespace Selnetor.Tests
{
    public class TextCorrectionServiceTests : IAsyncLifetime
    {
        private readonly StubSession _session = new();
        private readonly TextCorrectionService _service = TextCorrectionService.Shared;

        public async Task InitializeAsync()
        {
            await _session.LoginAsync();
            _service.InvalidateGroupsCache();
        }

        public Task DisposeAsync()
        {
            _service.InvalidateGroupsCache();
            _session.Dispose();
            return Task.CompletedTask;
        }

        private static List<TextCorrectionGroupApp> Apps(string appId, string appName) =>
            new() { new TextCorrectionGroupApp { AppId = appId, AppName = appName, OsType = "windows" } };

        [Fact]
        public async Task CreateListUpdateDeleteGroup()
        {
            Assert.True(await _service.CreateGroupAsync("聊天", "口语化", Apps("WeChat.exe", "微信")));

            // The group was created with OsType "windows" and is still found when listing for
            // "Windows", and listing without an OS returns it too.
            var group = Assert.Single((await _service.GetGroupsAsync("Windows"))!);
            Assert.Equal(("聊天", "口语化", "WeChat.exe"), (group.Name, group.Prompt, group.Apps![0].AppId));
            Assert.Empty((await _service.GetGroupsAsync("macos"))!);

            Assert.True(await _service.UpdateGroupAsync(group.Id!, "办公", "正式", Apps("WINWORD.EXE", "Word")));
            var updated = Assert.Single((await _service.GetGroupsAsync())!);
            Assert.Equal(("办公", "正式", "Word"), (updated.Name, updated.Prompt, updated.Apps![0].AppName));

            Assert.True(await _service.DeleteGroupAsync(group.Id!));
            Assert.Empty((await _service.GetGroupsAsync())!);
            // Deleting an id that is already gone surfaces as an APIResponseException with a
            // non-zero error code rather than a false result.
            var ex = await Assert.ThrowsAsync<APIResponseException>(() => _service.DeleteGroupAsync(group.Id!));
            Assert.NotEqual(0, ex.ErrorCode);
        }

        [Theory]
        [InlineData("Code", null, "编辑器")]                          // 去掉 .exe 后的规范化 id
        [InlineData("unknown.exe", "Visual Studio Code", "编辑器")]   // 显示名
        [InlineData("wechat.exe", "Visual Studio Code", "聊天")]      // app id（忽略大小写）优先于显示名
        [InlineData("other.exe", "其他", null)]
        public async Task MatchGroupForApp(string? appId, string? appName, string? expected)
        {
            // No invalidation is needed before matching, because InitializeAsync emptied the cache
            // and the first match fetches both new groups.
            await _service.CreateGroupAsync("编辑器", "p1", Apps("Code.exe", "Visual Studio Code"));
            await _service.CreateGroupAsync("聊天", "p2", Apps("WeChat.exe", "微信"));

            var group = await _service.MatchGroupForAppAsync(appId, appName);

            Assert.Equal(expected, group?.Name);
        }

        [Fact]
        public async Task GroupsStayCachedUntilInvalidated()
        {
            // This first lookup fills the cache with an empty group list. The group created next
            // therefore stays invisible until the cache is invalidated.
            Assert.Null(await _service.MatchGroupForAppAsync("code.exe", null));
            await _service.CreateGroupAsync("编辑器", "p", Apps("Code.exe", "Visual Studio Code"));

            Assert.Null(await _service.MatchGroupForAppAsync("code.exe", null));
            _service.InvalidateGroupsCache();
            Assert.Equal("编辑器", (await _service.MatchGroupForAppAsync("code.exe", null))?.Name);
        }

        [Fact]
        public void EnabledSwitchIsStoredInConfig()
        {
            const string key = "/selnetor/text_correction/enabled";
            // The test records both whether the key existed and its value. This lets finally
            // restore an absent key as absent rather than as false.
            var had = ConfigManager.Shared.ContainsKey(key);
            var previous = ConfigManager.Shared.GetBool(key);
            try
            {
                // With the key removed, the switch reads as disabled.
                ConfigManager.Shared.RemoveValue(key);
                Assert.False(_service.IsEnabled());
                _service.SetEnabled(true);
                Assert.True(_service.IsEnabled());
                Assert.True(ConfigManager.Shared.GetBool(key));
                _service.SetEnabled(false);
                Assert.False(_service.IsEnabled());
            }
            finally
            {
                if (had) ConfigManager.Shared.SetBool(key, previous);
                else ConfigManager.Shared.RemoveValue(key);
            }
        }
    }
}
