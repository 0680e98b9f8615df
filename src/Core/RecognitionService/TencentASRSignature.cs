/*
 * Builds the signed WebSocket URL that opens a streaming recognition session.
 * GenerateSignatureParams puts the session parameters together: a timestamp, an expiry, a nonce,
 * the secret id, the voice id and, when one is cached, a hotword list from HotwordService. It then
 * signs host, path and key-sorted query with HMAC-SHA1 keyed by SecretKey and adds the Base64
 * result as "signature". BuildWebSocketUrl escapes each value and joins the parameters onto the
 * service address. The address is read from the environment on each access, and both the signature
 * and the URL use it, so they agree. A separate generator makes voice ids from time and a random
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using selnetor.Models;
using selnetor.Services.HotwordService;
using selnetor.Utils.Logger;
using selnetor.Models.APIModels;

namespace selnetor.Core.RecognitionService
{
    /// <summary>
    /// 腾讯云语音识别签名工具类
    /// </summary>
    public static class TencentASRSignature
    {
        private static readonly ILogger _logger = LoggerFactory.GetLogger("TencentASRSignature");

        /// <summary>
        /// 服务地址（协议、主机、端口）；设置环境变量 SELNETOR_ASR_URL 时替换默认地址
        /// </summary>
        private static string ServiceUrl =>
            Environment.GetEnvironmentVariable("SELNETOR_ASR_URL") is { Length: > 0 } url
                ? url.TrimEnd('/')
                : "wss://asr.cloud.tencent.com";

        /// <summary>
        /// 生成签名参数
        /// </summary>
        public static Dictionary<string, string> GenerateSignatureParams(TencentASRConfig config, string voiceId)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The expiry is 86400 seconds, that is 24 hours after the timestamp.
            var expired = timestamp + 86400; // 24小时过期
            var nonce = GenerateNonce();

            var parameters = new Dictionary<string, string>
            {
                { "engine_model_type", config.EngineModelType },
                { "expired", expired.ToString() },
                { "filter_dirty", "1" },
                { "filter_modal", "1" },
                { "filter_punc", "1" },
                { "needvad", "1" },
                { "nonce", nonce.ToString() },
                { "secretid", config.SecretId },
                { "timestamp", timestamp.ToString() },
                { "voice_format", "1" },
                { "voice_id", voiceId }
            };

            // 添加热词列表（如果有缓存的热词）
            var hotwordList = GenerateHotwordList();
            // When no usable hotword exists, the parameter is left out entirely rather than sent
            // empty.
            if (!string.IsNullOrEmpty(hotwordList))
            {
                parameters["hotword_list"] = hotwordList;
            }

            // 生成签名
            var signature = HmacSha1(BuildSignatureString(config, parameters), config.SecretKey);
            parameters["signature"] = signature;

            return parameters;
        }

        /// <summary>
        /// 构建 WebSocket URL
        /// </summary>
        public static Uri BuildWebSocketUrl(TencentASRConfig config, string voiceId)
        {
            var parameters = GenerateSignatureParams(config, voiceId);
            // Values are escaped here but signed unescaped; signing sorts the keys itself, so the
            // key order in this query does not matter to it.
            var queryString = string.Join("&", parameters.Select(kvp => 
                $"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}"));
            
            var url = $"{ServiceUrl}/asr/v2/{config.AppId}?{queryString}";
            return new Uri(url);
        }

        #region 私有方法

        /// <summary>
        /// 生成热词列表
        /// </summary>
        private static string GenerateHotwordList()
        {
            try
            {
                var cachedHotwords = GetCachedHotWords();
                if (cachedHotwords == null || cachedHotwords.Count == 0)
                {
                    _logger.LogInfo("ℹ️ 无可用热词");
                    return string.Empty;
                }

                // 腾讯云ASR限制热词数量不超过128个
                const int maxHotwords = 128;
                // Only the first 128 words in cached order are kept; the rest are dropped without
                // a log entry.
                var limitedHotwords = cachedHotwords.Take(maxHotwords).ToList();

                var hotwordStrings = new List<string>();
                foreach (var hotword in limitedHotwords)
                {
                    try
                    {
                        // 根据腾讯云ASR要求格式化热词
                        // 限制热词长度不超过30个字符
                        var truncatedWord = hotword.Text;
                        if (truncatedWord.Length > 30)
                        {
                            truncatedWord = truncatedWord.Substring(0, 30);
                        }
                        
                        // 限制权重范围在1-11之间
                        var normalizedWeight = Math.Max(1, Math.Min(11, hotword.Weight));
                        
                        // 格式化为"热词|权重"
                        if (!string.IsNullOrEmpty(truncatedWord) && 
                            !truncatedWord.Contains("|") && 
                            !truncatedWord.Contains(","))
                        {
                            hotwordStrings.Add($"{truncatedWord}|{normalizedWeight}");
                        }
                        else
                        {
                            _logger.LogWarning($"跳过无效热词: '{hotword.Text}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"处理热词失败 '{hotword?.Text}': {ex.Message}");
                    }
                }

                var result = string.Join(",", hotwordStrings);
                
                if (!string.IsNullOrEmpty(result))
                {
                    _logger.LogInfo($"🔥 生成热词列表: {result}");
                }
                else
                {
                    _logger.LogInfo("ℹ️ 无可用热词");
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError($"生成热词列表失败: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取缓存的热词
        /// </summary>
        private static List<Hotword> GetCachedHotWords()
        {
            try
            {
                var hotwordService = HotwordService.Shared;
                // A null list from the service is treated the same as an empty one.
                return hotwordService.GetCachedHotwordList() ?? new List<Hotword>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"获取缓存热词失败: {ex.Message}");
                return new List<Hotword>();
            }
        }

        /// <summary>
        /// 生成随机数
        /// </summary>
        private static long GenerateNonce()
        {
            var random = new Random();
            // The upper bound is exclusive, so values range from 100000000 up to 9999999998, which
            // is 9 or 10 digits.
            return random.NextInt64(100000000L, 9999999999L); // 生成9-10位随机数
        }

        /// <summary>
        /// 构建签名字符串
        /// </summary>
        private static string BuildSignatureString(TencentASRConfig config, Dictionary<string, string> parameters)
        {
            // Keys are sorted and values stay raw, unlike the escaped values in the URL.
            var sortedParams = parameters.OrderBy(kvp => kvp.Key);
            var paramString = string.Join("&", sortedParams.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            
            // host[:port] as the URL names it
            var host = new Uri(ServiceUrl).Authority;
            var path = $"/asr/v2/{config.AppId}";
            var signatureString = $"{host}{path}?{paramString}";
            
            _logger.LogDebug($"构建签名原文: {signatureString}");
            return signatureString;
        }

        /// <summary>
        /// HMAC-SHA1 加密
        /// </summary>
        private static string HmacSha1(string data, string key)
        {
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            // The raw hash is Base64-encoded; BuildWebSocketUrl escapes it like every other value.
            return Convert.ToBase64String(hash);
        }

        #endregion
    }

    /// <summary>
    /// 语音ID生成器
    /// </summary>
    public static class TencentASRVoiceIdGenerator
    {
        /// <summary>
        /// 生成唯一的语音ID
        /// </summary>
        public static string Generate()
        {
            // Milliseconds since the Unix epoch, followed by a random number from 1000 to 9998
            // (the upper bound is exclusive).
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var random = new Random().Next(1000, 9999);
            return $"voice_{timestamp}_{random}";
        }
    }
}
