/*
 * Keeps an in-memory copy of the user's hotwords, shared across the process, in step with the
 * server. GetHotwordListAsync fetches the full list and replaces the cache. PreloadHotwordsAsync
 * runs that same fetch but swallows any error. AddHotwordAsync and DeleteHotwordAsync patch the
 * cache only after the server reports success, so the cache changes only on confirmed writes or
 * fresh fetches. Every read or write of the list goes through _cacheLock, and GetCachedHotwordList
 * hands out copies without any network call. A failure reported by the server becomes an
 * APIResponseException with ServerError, and any other exception is wrapped as UnknownError with
 * the original kept as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using selnetor.Core;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace selnetor.Services.HotwordService
{
    /// <summary>
    /// 热词服务类
    /// 处理热词管理相关的API调用
    /// </summary>
    public class HotwordService
    {
        /// <summary>
        /// A Lazy&lt;T&gt; built from only a factory is thread-safe by default, so the private
        /// constructor runs once, on the first read of Shared, even if several threads race for it.
        /// </summary>
        private static readonly Lazy<HotwordService> _instance = new(() => new HotwordService());
        public static HotwordService Shared => _instance.Value;

        private readonly APIClient _apiClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Starts empty, so GetCachedHotwordList returns an empty list until a fetch or a
        /// successful add has run. Fetches reassign this field, so it must only be read or written
        /// while holding _cacheLock.
        /// </summary>
        private List<Hotword> _cachedHotwords = new();
        private readonly object _cacheLock = new();

        private HotwordService()
        {
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("HotwordService");
        }
        
        /// <summary>
        /// 预加载热词列表（登录后调用）
        /// </summary>
        public async Task PreloadHotwordsAsync()
        {
            // Any failure, including the APIResponseException thrown by GetHotwordListAsync, is
            // logged and swallowed, and the cache keeps its previous contents. Callers can start
            // this after login without handling errors.
            try
            {
                var hotwords = await GetHotwordListAsync();
                lock (_cacheLock)
                {
                    // GetHotwordListAsync has already stored a copy of this list in the cache;
                    // this list is assigned here under the lock.
                    _cachedHotwords = hotwords ?? new List<Hotword>();
                }
                _logger.LogInfo($"热词预加载完成，共 {_cachedHotwords.Count} 个");
            }
            catch (Exception ex)
            {
                _logger.LogError($"热词预加载失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取缓存的热词列表（不发起网络请求，快速返回）
        /// </summary>
        public List<Hotword> GetCachedHotwordList()
        {
            lock (_cacheLock)
            {
                // A new list is returned on every call, so callers can add or remove items without
                // changing the cache or racing with writers.
                return new List<Hotword>(_cachedHotwords);
            }
        }

        /// <summary>
        /// 添加热词
        /// </summary>
        /// <param name="text">热词文本</param>
        /// <param name="weight">热词权重</param>
        /// <returns>添加是否成功</returns>
        public async Task<bool> AddHotwordAsync(string text, int weight)
        {
            try
            {
                var request = new AddHotwordRequest(text, weight);
                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    HttpMethod.POST,
                    APIConfig.Endpoints.AddHotword,
                    request
                );

                // The cache is patched whenever Success is true, even if the server's Data value
                // is false; that Data value is what the method returns.
                if (response.Success)
                {
                    _logger.LogInfo($"热词添加成功: {text} (权重: {weight})");
                    // 更新缓存
                    lock (_cacheLock)
                    {
                        // Entries are matched by exact, case-sensitive Text only. Adding "hello"
                        // with weight 5 while "hello" is cached with weight 2 changes the cached
                        // weight to 5 and adds no second entry.
                        var existing = _cachedHotwords.FirstOrDefault(h => h.Text == text);
                        if (existing != null)
                        {
                            existing.Weight = weight;
                        }
                        else
                        {
                            _cachedHotwords.Add(new Hotword { Text = text, Weight = weight });
                        }
                    }
                    return response.Data;
                }

                _logger.LogError($"热词添加失败: {response.Message}");
                // This is thrown inside the try, so the APIResponseException catch below rethrows
                // it as is and the general catch never wraps it a second time; the other two
                // methods follow the same pattern.
                throw new APIResponseException(
                    APIResponseErrorType.ServerError,
                    response.Message,
                    response.Code
                );
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"添加热词异常: {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"添加热词失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 删除热词
        /// </summary>
        /// <param name="text">热词文本</param>
        /// <param name="weight">热词权重</param>
        /// <returns>删除是否成功</returns>
        public async Task<bool> DeleteHotwordAsync(string text, int weight)
        {
            try
            {
                var request = new DeleteHotwordRequest(text, weight);
                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    HttpMethod.DELETE,
                    APIConfig.Endpoints.DeleteHotword,
                    request
                );

                if (response.Success)
                {
                    _logger.LogInfo($"热词删除成功: {text} (权重: {weight})");
                    // 更新缓存
                    lock (_cacheLock)
                    {
                        // Every cached entry with this Text is removed, whatever its weight, even
                        // though the weight is sent in the request.
                        _cachedHotwords.RemoveAll(h => h.Text == text);
                    }
                    return response.Data;
                }

                _logger.LogError($"热词删除失败: {response.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.ServerError,
                    response.Message,
                    response.Code
                );
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"删除热词异常: {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"删除热词失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取热词列表
        /// </summary>
        /// <returns>热词列表</returns>
        public async Task<List<Hotword>> GetHotwordListAsync()
        {
            try
            {
                var response = await _apiClient.SendJsonRequestAsync<List<Hotword>>(
                    HttpMethod.GET,
                    APIConfig.Endpoints.HotwordList,
                    null
                );

                // A null response is reported as UnknownError, which keeps it apart from the
                // ServerError used when the server answers with Success set to false.
                if (response == null)
                {
                    _logger.LogError("API 响应为 null，无法获取热词列表。");
                    throw new APIResponseException(APIResponseErrorType.UnknownError, "API 响应为 null，无法获取热词列表。");
                }

                if (response.Success)
                {
                    // A null Data counts as an empty list. The cache keeps its own copy, so the
                    // caller's list is not changed by later cache edits, nor the cache by the caller.
                    var hotwords = response.Data ?? new List<Hotword>();
                    _logger.LogInfo($"获取热词列表成功，共 {hotwords.Count} 个热词");
                    // 更新缓存
                    lock (_cacheLock)
                    {
                        _cachedHotwords = new List<Hotword>(hotwords);
                    }
                    return hotwords;
                }

                _logger.LogError($"获取热词列表失败: {response.Message}");
                throw new APIResponseException(
                    APIResponseErrorType.ServerError,
                    response.Message,
                    response.Code
                );
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取热词列表异常: {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"获取热词列表失败: {ex.Message}", ex);
            }
        }
    }
}
