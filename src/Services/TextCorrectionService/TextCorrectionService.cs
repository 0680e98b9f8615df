/*
 * Wraps a shared API client to rewrite text and to manage correction groups, and adds an on/off
 * switch kept in configuration plus a time-limited group cache used to pick the group for the
 * foreground app. RewriteTextAsync Base64-encodes the UTF-8 text, posts it and turns every failure
 * into an APIResponseException; the create, update and delete calls also throw on failure, while
 * GetGroupsAsync logs and returns null instead. MatchGroupForAppAsync reads groups through
 * GetGroupsCachedAsync, which calls GetGroupsAsync only when the cache is empty or expired, and
 * InvalidateGroupsCache forces the next read to go to the server. One lock object guards the cache
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace selnetor.Services.TextCorrectionService
{
    /// <summary>
    /// Reached only through Shared because the constructor is private, so every caller works
    /// against the same cache fields and the same shared client, logger and configuration objects.
    /// </summary>
    public class TextCorrectionService
    {
        /// <summary>
        /// 线程安全的单例实例
        /// </summary>
        private static readonly Lazy<TextCorrectionService> _instance = new Lazy<TextCorrectionService>(() => new TextCorrectionService());

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static TextCorrectionService Shared => _instance.Value;

        private readonly APIClient _apiClient;
        private readonly ILogger _logger;
        private readonly ConfigManager _configManager;

        /// <summary>
        /// Runs once, on the first read of Shared, and takes the shared client and configuration
        /// instances rather than building its own.
        /// </summary>
        private TextCorrectionService()
        {
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("TextCorrectionService");
            _configManager = ConfigManager.Shared;
        }

        /// <summary>
        /// 文本优化
        /// </summary>
        public async Task<string> RewriteTextAsync(string text, string? appId = null, string? appName = null, string osType = "windows", string? outLanguage = null)
        {
            try
            {
                // The id is "rewrite-" (8 chars), a 17-digit local timestamp, a dash and 32 hex
                // digits, 58 chars in all; keeping the first 32 leaves the prefix, the full
                // timestamp, the dash and only 6 hex digits, which are enough to tell apart calls
                // made in the same millisecond in the debug lines.
                string debugTraceId = $"rewrite-{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}".Substring(0, 32);
                _logger.LogInfo($"[Debug][RewriteText][{debugTraceId}] 进入 RewriteTextAsync, textNull={text == null}, textLength={text?.Length ?? 0}, appId='{appId}', appNameLength={appName?.Length ?? 0}, osType='{osType}', outLanguage='{outLanguage}'");
                _logger.LogInfo($"[RewriteText] 开始优化文本，长度: {text?.Length ?? 0}");
                _logger.LogInfo($"[RewriteText] AppId: {appId}, AppName: {appName}");

                // A null text makes GetBytes throw ArgumentNullException, which the last catch
                // below reports as UnknownError. Non-ASCII text grows here: one Chinese character
                // is 3 UTF-8 bytes and becomes 4 Base64 chars.
                var textBytes = Encoding.UTF8.GetBytes(text!);
                var base64Text = Convert.ToBase64String(textBytes);
                _logger.LogInfo($"[Debug][RewriteText][{debugTraceId}] Base64转换完成, byteLength={textBytes.Length}, base64Length={base64Text.Length}");

                var request = new RewriteTextRequest
                {
                    Base64Text = base64Text,
                    AppId = appId,
                    AppName = appName,
                    OsType = osType,
                    OutLanguage = outLanguage
                };

                // The awaited result is read for Success, Data and Message, and Code is forwarded
                // into the exception when the call fails.
                var response = await _apiClient.SendJsonRequestAsync<RewriteTextResponse>(
                    selnetor.Models.APIModels.HttpMethod.POST,
                    APIConfig.Endpoints.RewriteText,
                    request
                ).ConfigureAwait(false);
                _logger.LogInfo($"[Debug][RewriteText][{debugTraceId}] API返回对象: responseNull={response == null}, code={response?.Code.ToString() ?? "null"}, success={response?.Success.ToString() ?? "null"}, message='{response?.Message}', dataNull={response?.Data == null}, dataTextLength={response?.Data?.Text?.Length ?? 0}");

                // Success alone is not enough: a successful response without Data is treated as a
                // failure and thrown below.
                if (response != null && response.Success && response.Data != null)
                {
                    _logger.LogInfo($"[RewriteText] 优化成功: '{text}' -> '{response.Data.Text}'");
                    return response.Data.Text!;
                }
                else
                {
                    // When the response itself is null, the fixed message is used and the error
                    // code falls back to -1.
                    string errorMessage = response?.Message ?? "API返回为空或请求失败";
                    _logger.LogError($"[RewriteText] 优化失败: {errorMessage}");
                    throw new APIResponseException(
                        APIResponseErrorType.ServerError,
                        errorMessage,
                        response?.Code ?? -1
                    );
                }
            }
            catch (APIResponseException)
            {
                // Rethrown unchanged so the ServerError built in the try block keeps its type and
                // code instead of being rewrapped as UnknownError by the general catch at the end.
                throw;
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                _logger.LogError($"[RewriteText] 网络异常: {httpEx.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.NetworkError,
                    $"网络请求失败: {httpEx.Message}",
                    -1
                );
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException with an inner
                // TimeoutException; the filter maps only that case to Timeout with code -1001, and
                // any other cancellation falls to the general catch.
                _logger.LogError($"[RewriteText] 请求超时: {ex.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.Timeout,
                    "请求超时",
                    -1001
                );
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown while building the request, ends up
                // here as UnknownError with code -1, so callers only ever see APIResponseException
                // from this method.
                _logger.LogError($"[Debug][RewriteText] 异常类型={ex.GetType().FullName}, message={ex.Message}, inner={ex.InnerException?.GetType().FullName}:{ex.InnerException?.Message}");
                _logger.LogError($"[RewriteText] 未知异常: {ex.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.UnknownError,
                    $"文本优化异常: {ex.Message}",
                    -1
                );
            }
        }

        #region 纠错分组API

        /// <summary>
        /// 获取分组列表
        /// </summary>
        public async Task<List<TextCorrectionGroup>?> GetGroupsAsync(string osType = "windows")
        {
            // Unlike the write methods below, every failure here is logged and returned as null,
            // so callers must check for null rather than catch.
            try
            {
                _logger.LogInfo($"[GetGroups] 获取分组列表: {osType}");

                // The platform is sent as a path segment after the groups endpoint, for example
                // ".../windows" for the default.
                var url = $"{APIConfig.Endpoints.TextCorrectionGroups}/{osType}";
                var response = await _apiClient.SendJsonRequestAsync<List<TextCorrectionGroup>>(
                    selnetor.Models.APIModels.HttpMethod.GET,
                    url,
                    null
                ).ConfigureAwait(false);

                // A successful reply whose data list is null is treated like a failure and yields
                // null; an empty list is still returned as a list.
                if (response != null && response.Success && response.Data != null)
                {
                    _logger.LogInfo($"[GetGroups] 成功加载 {response.Data.Count} 个分组");
                    return response.Data;
                }
                else
                {
                    _logger.LogError($"[GetGroups] 获取失败: {response?.Message}");
                    return null;
                }
            }
            catch (APIResponseException ex)
            {
                _logger.LogError($"[GetGroups] API异常: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GetGroups] 异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 创建分组
        /// </summary>
        public async Task<bool> CreateGroupAsync(string name, string prompt, List<TextCorrectionGroupApp> apps, string osType = "windows")
        {
            try
            {
                _logger.LogInfo($"[CreateGroup] 创建分组: {name}");

                var request = new CreateTextCorrectionGroupRequest
                {
                    Name = name,
                    Prompt = prompt,
                    Apps = apps,
                    OsType = osType
                };

                // The data is the server's bool, so a successful call can still return false
                // without throwing; only a reply with Success false raises ServerError.
                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    selnetor.Models.APIModels.HttpMethod.POST,
                    APIConfig.Endpoints.TextCorrectionGroups,
                    request
                ).ConfigureAwait(false);

                // The response is used without a null check, so a null result would throw here and
                // leave through the general catch as UnknownError.
                if (response.Success)
                {
                    _logger.LogInfo($"[CreateGroup] 创建成功");
                    return response.Data;
                }
                else
                {
                    _logger.LogError($"[CreateGroup] 创建失败: {response.Message}");
                    throw new APIResponseException(
                        APIResponseErrorType.ServerError,
                        response.Message,
                        response.Code
                    );
                }
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[CreateGroup] 异常: {ex.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.UnknownError,
                    $"创建分组异常: {ex.Message}",
                    -1
                );
            }
        }

        /// <summary>
        /// 更新分组
        /// </summary>
        public async Task<bool> UpdateGroupAsync(string groupId, string name, string prompt, List<TextCorrectionGroupApp> apps)
        {
            try
            {
                _logger.LogInfo($"[UpdateGroup] 更新分组: {groupId}");

                // The update body has no osType, so a group keeps the platform it was created
                // with; the target group is named only by the id in the URL.
                var request = new UpdateTextCorrectionGroupRequest
                {
                    Name = name,
                    Prompt = prompt,
                    Apps = apps
                };

                var url = $"{APIConfig.Endpoints.TextCorrectionGroups}/{groupId}";
                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    selnetor.Models.APIModels.HttpMethod.PUT,
                    url,
                    request
                ).ConfigureAwait(false);

                if (response.Success)
                {
                    _logger.LogInfo($"[UpdateGroup] 更新成功");
                    return response.Data;
                }
                else
                {
                    _logger.LogError($"[UpdateGroup] 更新失败: {response.Message}");
                    throw new APIResponseException(
                        APIResponseErrorType.ServerError,
                        response.Message,
                        response.Code
                    );
                }
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[UpdateGroup] 异常: {ex.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.UnknownError,
                    $"更新分组异常: {ex.Message}",
                    -1
                );
            }
        }

        /// <summary>
        /// 删除分组
        /// </summary>
        public async Task<bool> DeleteGroupAsync(string groupId)
        {
            try
            {
                _logger.LogInfo($"[DeleteGroup] 删除分组: {groupId}");

                var url = $"{APIConfig.Endpoints.TextCorrectionGroups}/{groupId}";
                // Sends no body; the group id in the path alone selects what to delete, and the
                // same Success and Data rules as create and update apply.
                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    selnetor.Models.APIModels.HttpMethod.DELETE,
                    url,
                    null
                ).ConfigureAwait(false);

                if (response.Success)
                {
                    _logger.LogInfo($"[DeleteGroup] 删除成功");
                    return response.Data;
                }
                else
                {
                    _logger.LogError($"[DeleteGroup] 删除失败: {response.Message}");
                    throw new APIResponseException(
                        APIResponseErrorType.ServerError,
                        response.Message,
                        response.Code
                    );
                }
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[DeleteGroup] 异常: {ex.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.UnknownError,
                    $"删除分组异常: {ex.Message}",
                    -1
                );
            }
        }

        #endregion

        #region 智能优化开关

        /// <summary>
        /// 是否启用智能优化开关
        /// </summary>
        public bool IsEnabled()
        {
            // Reads the flag from configuration on each call, with false when the key is absent,
            // so a change made by SetEnabled is seen at once.
            return _configManager.GetBool("/selnetor/text_correction/enabled", false);
        }

        /// <summary>
        /// 设置智能优化开关
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            _configManager.SetBool("/selnetor/text_correction/enabled", enabled);
            _logger.LogInfo($"[SetEnabled] 智能优化功能: {enabled}");
        }

        #endregion

        #region 分组缓存

        /// <summary>
        /// One list for all platforms: a call with a different osType within the lifetime still
        /// gets the list fetched for the earlier one.
        /// </summary>
        private List<TextCorrectionGroup>? _cachedGroups;
        /// <summary>
        /// Local time after which the cached list is no longer served; it is set five minutes after
        /// each successful fetch.
        /// </summary>
        private DateTime _groupsCacheExpireAt;
        private readonly object _cacheLock = new object();
        private static readonly TimeSpan GroupsCacheTTL = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 强制使分组缓存失效
        /// </summary>
        public void InvalidateGroupsCache()
        {
            // Clearing both fields under the lock keeps a concurrent GetGroupsCachedAsync from
            // seeing a list with a stale expiry.
            lock (_cacheLock)
            {
                _cachedGroups = null;
                _groupsCacheExpireAt = DateTime.MinValue;
            }

            _logger.LogInfo("[GroupsCache] 分组缓存已失效");
        }

        /// <summary>
        /// 获取分组列表（带缓存）：未过期直接返回缓存，过期则请求服务端
        /// </summary>
        public async Task<List<TextCorrectionGroup>?> GetGroupsCachedAsync(string osType = "windows")
        {
            // The lock cannot be held across an await, so the method checks under the lock,
            // releases it for the network call and locks again to store; two callers that miss
            // together may both fetch, and the later store wins.
            lock (_cacheLock)
            {
                if (_cachedGroups != null && DateTime.Now < _groupsCacheExpireAt)
                {
                    _logger.LogDebug($"[GroupsCache] 命中缓存，共 {_cachedGroups.Count} 个分组");
                    // The cached list itself is returned, not a copy, so any caller that changes
                    // it changes what later callers receive.
                    return _cachedGroups;
                }
            }

            var fresh = await GetGroupsAsync(osType).ConfigureAwait(false);
            // A failed fetch leaves the old fields alone and returns null; an expired list stays
            // unserved, so the next call tries the server again. Example: a fetch at 10:00 is
            // served until 10:05.
            if (fresh != null)
            {
                lock (_cacheLock)
                {
                    _cachedGroups = fresh;
                    _groupsCacheExpireAt = DateTime.Now.Add(GroupsCacheTTL);
                }
                _logger.LogInfo($"[GroupsCache] 刷新缓存，共 {fresh.Count} 个分组");
            }
            return fresh;
        }

        /// <summary>
        /// 匹配本次会话命中的分组（appId 优先于 appName，最后按去除 .exe 后缀兜底）
        /// </summary>
        /// <param name="appId">前台应用 ID（exe 名）</param>
        /// <param name="appName">前台应用显示名（产品名/文件描述）</param>
        public async Task<TextCorrectionGroup?> MatchGroupForAppAsync(string? appId, string? appName, string osType = "windows")
        {
            try
            {
                // Group order from the server decides ties: within each pass the first group
                // holding a matching app wins.
                var groups = await GetGroupsCachedAsync(osType).ConfigureAwait(false);
                if (groups == null || groups.Count == 0)
                {
                    return null;
                }

                // Both inputs are trimmed and null becomes an empty string, but the stored app ids
                // and names are compared without trimming.
                var targetId = (appId ?? "").Trim();
                var targetName = (appName ?? "").Trim();

                // 1) appId 完全匹配
                foreach (var group in groups)
                {
                    // Groups with no apps are skipped, and apps with an empty id are skipped, so
                    // an empty target id can never match in this pass.
                    if (group.Apps == null || group.Apps.Count == 0) continue;
                    foreach (var app in group.Apps)
                    {
                        if (string.IsNullOrEmpty(app.AppId)) continue;
                        if (app.AppId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogInfo($"[MatchGroup] appId={appId} 命中分组: {group.Name}");
                            return group;
                        }
                    }
                }

                // 2) appName 完全匹配（appId 未命中时兜底）
                if (!string.IsNullOrEmpty(targetName))
                {
                    foreach (var group in groups)
                    {
                        if (group.Apps == null || group.Apps.Count == 0) continue;
                        foreach (var app in group.Apps)
                        {
                            if (string.IsNullOrEmpty(app.AppName)) continue;
                            if (app.AppName.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogInfo($"[MatchGroup] appName={appName} 命中分组: {group.Name}");
                                return group;
                            }
                        }
                    }
                }

                // 3) 规范化兜底：忽略 .exe 后缀与大小写
                if (!string.IsNullOrEmpty(targetId))
                {
                    // Both forms of the target are built once here: for "notepad.exe" they are
                    // "notepad" and "notepad.exe", and for "notepad" they are "notepad" and
                    // "notepad.exe".
                    var normTarget = targetId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? targetId.Substring(0, targetId.Length - 4)
                        : targetId;
                    var normTargetWithExe = targetId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? targetId
                        : targetId + ".exe";

                    foreach (var group in groups)
                    {
                        if (group.Apps == null || group.Apps.Count == 0) continue;
                        foreach (var app in group.Apps)
                        {
                            if (string.IsNullOrEmpty(app.AppId)) continue;
                            // Stripping the suffix from the stored id lets "Notepad" in a group
                            // match a target of "notepad.exe", and "notepad.exe" in a group match
                            // a target of "notepad", since case is ignored as well.
                            var normApp = app.AppId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                ? app.AppId.Substring(0, app.AppId.Length - 4)
                                : app.AppId;
                            if (normApp.Equals(normTarget, StringComparison.OrdinalIgnoreCase)
                                || app.AppId.Equals(normTargetWithExe, StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogInfo($"[MatchGroup] 模糊命中分组 appId={appId} -> {group.Name}");
                                return group;
                            }
                        }
                    }
                }

                _logger.LogInfo($"[MatchGroup] 未匹配到任何分组: appId={appId}, appName={appName}");
                return null;
            }
            catch (Exception ex)
            {
                // Any error while matching, such as a bad group entry, is logged and treated as no
                // match rather than passed on.
                _logger.LogError($"[MatchGroup] 匹配失败: {ex.Message}");
                return null;
            }
        }

        #endregion
    }
}
