/*
 * Checks that TencentASRSignature.BuildWebSocketUrl produces a URL whose path, fixed query
 * parameters, expiry window, optional hotword list and signature all agree. The hotword cache is a
 * private field of the shared HotwordService. The test swaps it by reflection for each case and
 * puts the old list back afterwards.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using selnetor.Core.RecognitionService;
using selnetor.Models;
using selnetor.Models.APIModels;
using selnetor.Services.HotwordService;
using Xunit;

namespace Selnetor.Tests
{
    public class TencentASRSignatureTests
    {
        /// <summary>
        /// Worked cases: an empty cache produces no hotword_list parameter at all. In the mixed
        /// list, the 35-character word is cut to 30 and weight 20 becomes 11, weight 0 becomes 1,
        /// and the entries containing | or , are dropped along with the empty and null ones. Of 130
        /// entries, only w0 to w127 remain.
        /// </summary>
        public static IEnumerable<object?[]> HotwordCases()
        {
            yield return new object?[] { new Hotword[0], null };
            yield return new object?[]
            {
                new[]
                {
                    new Hotword("北京", 5), new Hotword("a|b", 3), new Hotword("a,b", 3), new Hotword("", 3),
                    new Hotword(new string('长', 35), 20), new Hotword("低", 0), new Hotword(null!, 2),
                },
                $"北京|5,{new string('长', 30)}|11,低|1",
            };
            var many = Enumerable.Range(0, 130).Select(i => new Hotword($"w{i}", 2)).ToArray();
            yield return new object?[] { many, string.Join(",", many.Take(128).Select(h => $"{h.Text}|2")) };
        }

        /// <summary>
        /// 签名是 SecretKey 对“主机/asr/v2/AppId?按键排序的未转义参数”的 HMAC-SHA1（Base64）；
        /// 热词列表取缓存前 128 个，词截到 30 字符，权重限制在 1..11，含 | 或 , 的词和空词跳过
        /// </summary>
        [Theory]
        [MemberData(nameof(HotwordCases))]
        public void UrlCarriesTheSignedParametersAndTheHotwordList(Hotword[] cached, string? expectedHotwords)
        {
            var cacheField = typeof(HotwordService).GetField("_cachedHotwords", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var previous = cacheField.GetValue(HotwordService.Shared);
            cacheField.SetValue(HotwordService.Shared, cached.ToList());
            try
            {
                var config = new TencentASRConfig { AppId = "1250000000", SecretId = "secret-id", SecretKey = "secret-key" };

                var url = TencentASRSignature.BuildWebSocketUrl(config, "voice_1_1234");

                // Each pair is split at the first = only, because the Base64 signature can end in
                // = padding. Values are unescaped so that the check below rebuilds the raw text
                // that was signed.
                var query = url.Query.TrimStart('?').Split('&')
                    .Select(p => p.Split('=', 2))
                    .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                Assert.Equal("/asr/v2/1250000000", url.AbsolutePath);
                Assert.Equal("secret-id", query["secretid"]);
                Assert.Equal("voice_1_1234", query["voice_id"]);
                Assert.Equal("16k_zh", query["engine_model_type"]);
                Assert.Equal(86400, long.Parse(query["expired"]) - long.Parse(query["timestamp"]));
                // GetValueOrDefault returns null when the parameter is absent, which is what the
                // empty-cache case expects.
                Assert.Equal(expectedHotwords, query.GetValueOrDefault("hotword_list"));

                // The string to sign is rebuilt from the parsed parameters, with keys sorted
                // ordinally and the signature left out.
                string signed = url.Authority + url.AbsolutePath + "?" + string.Join("&",
                    query.Where(p => p.Key != "signature").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
                using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes("secret-key"));
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))), query["signature"]);
            }
            finally
            {
                cacheField.SetValue(HotwordService.Shared, previous);
            }
        }
    }
}
