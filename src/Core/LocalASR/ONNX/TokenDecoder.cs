/*
 * Maps the integer token ids produced by inference to text, using a vocabulary read from a JSON or
 * plain text file. LoadFromFile empties the map and hands the file to one of two parsers, chosen
 * by its extension. Decode then looks up each id, drops special tokens and joins the rest with no
 * separator. With an empty map Decode returns an empty string, so a vocabulary must be loaded
 * before it yields text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.ONNX
{
    /// <summary>
    /// Token 解码器
    /// 负责将模型输出的 Token ID 解码为文本
    /// </summary>
    public class TokenDecoder
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Maps id to token text; in every load format, a later entry with the same id overwrites
        /// an earlier one.
        /// </summary>
        private Dictionary<int, string> _tokenMap;
        private const string TOKEN_SOS = "<s>";
        private const string TOKEN_EOS = "</s>";
        private const string TOKEN_UNK = "<unk>";
        private const string TOKEN_BLANK = "<blank>";

        public TokenDecoder()
        {
            _logger = LoggerFactory.GetLogger("TokenDecoder");
            _tokenMap = new Dictionary<int, string>();
        }

        /// <summary>
        /// 从 Tokens 文件加载词表
        /// </summary>
        /// <param name="tokensFilePath">Tokens 文件路径</param>
        public bool LoadFromFile(string tokensFilePath)
        {
            try
            {
                if (!File.Exists(tokensFilePath))
                {
                    _logger.LogWarning($"[TokenDecoder] Tokens 文件不存在: {tokensFilePath}");
                    return false;
                }

                _logger.LogInfo($"[TokenDecoder] 加载 Tokens 文件: {tokensFilePath}");

                // Cleared before parsing, so a failed load does not keep the previous vocabulary,
                // though entries read before a parse error remain.
                _tokenMap.Clear();

                // 检查文件扩展名
                var extension = Path.GetExtension(tokensFilePath).ToLower();

                if (extension == ".json")
                {
                    // JSON 格式
                    return LoadFromJsonFile(tokensFilePath);
                }
                else
                {
                    // 文本格式（每行一个 token）
                    return LoadFromTextFile(tokensFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[TokenDecoder] 加载 Tokens 文件失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从 JSON 文件加载
        /// </summary>
        private bool LoadFromJsonFile(string jsonFilePath)
        {
            try
            {
                var jsonContent = File.ReadAllText(jsonFilePath, System.Text.Encoding.UTF8);
                using var doc = System.Text.Json.JsonDocument.Parse(jsonContent);
                var root = doc.RootElement;

                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    foreach (var prop in root.EnumerateObject())
                    {
                        var key = prop.Name;
                        var value = prop.Value;

                        // 尝试解析为整数键
                        if (int.TryParse(key, out var tokenId))
                        {
                            if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                _tokenMap[tokenId] = value.GetString()!;
                            }
                        }
                        else
                        {
                            // 键可能是 token 字符串，值是 ID
                            if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                            {
                                // GetInt32 throws on a number that is not a whole int32, such as
                                // 1.5, which ends the load with false.
                                tokenId = value.GetInt32();
                                _tokenMap[tokenId] = key;
                            }
                            else if (value.ValueKind == System.Text.Json.JsonValueKind.String && 
                                     int.TryParse(value.GetString(), out tokenId))
                            {
                                _tokenMap[tokenId] = key;
                            }
                        }
                    }
                }
                else if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // 数组格式：索引即 token ID
                    int index = 0;
                    // Non-string elements are skipped but still use up their index, so later
                    // tokens keep their positions.
                    foreach (var element in root.EnumerateArray())
                    {
                        if (element.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            _tokenMap[index] = element.GetString()!;
                        }
                        index++;
                    }
                }

                _logger.LogInfo($"[TokenDecoder] JSON 加载完成，词表大小: {_tokenMap.Count}");
                // JSON loading reports success only if at least one entry was read, unlike the
                // text parser.
                return _tokenMap.Count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[TokenDecoder] 加载 JSON 文件失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从文本文件加载（每行一个 token）
        /// </summary>
        private bool LoadFromTextFile(string textFilePath)
        {
            try
            {
                var lines = File.ReadAllLines(textFilePath, System.Text.Encoding.UTF8);

                // i is the raw line index with blank lines included, so a bare token on the fourth
                // line of the file gets id 3 even if an earlier line was blank.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // 支持两种格式：
                        // 1. 纯 token（行号 = ID）
                        // 2. "token_name id"（空格分隔）
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        
                        // With two or more fields, the second must parse as an id: "a 5" and "a 5
                        // x" both map 5 to a, while "hello world" falls back to the line index
                        // with the whole trimmed line as the token.
                        if (parts.Length >= 2)
                        {
                            var token = parts[0];
                            if (int.TryParse(parts[1], out var id))
                            {
                                _tokenMap[id] = token;
                            }
                            else
                            {
                                _tokenMap[i] = line;
                            }
                        }
                        else
                        {
                            _tokenMap[i] = parts[0];
                        }
                    }
                }

                _logger.LogInfo($"[TokenDecoder] 文本加载完成，词表大小: {_tokenMap.Count}");
                // Returns true even when no line produced a token; IsLoaded tells whether anything
                // was read.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[TokenDecoder] 加载文本文件失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 解码 Token ID 序列为文本
        /// </summary>
        /// <param name="tokenIds">Token ID 数组</param>
        /// <returns>解码后的文本</returns>
        public string Decode(int[] tokenIds)
        {
            if (tokenIds == null || tokenIds.Length == 0)
                return string.Empty;

            if (_tokenMap.Count == 0)
            {
                _logger.LogWarning("[TokenDecoder] 词表未加载");
                return string.Empty;
            }

            try
            {
                // 收集 token 字符串
                var tokens = new System.Text.StringBuilder();
                
                // For example, ids 1, 7 and 2 mapped to <s>, 你好 and </s> decode to 你好, because
                // both sentence markers are dropped.
                foreach (var tokenId in tokenIds)
                {
                    // An id missing from the map becomes <unk>, which the special-token check then
                    // drops, so unknown ids add no text.
                    if (!_tokenMap.TryGetValue(tokenId, out var token))
                    {
                        _logger.LogWarning($"[TokenDecoder] 未知 Token ID: {tokenId}");
                        token = TOKEN_UNK;
                    }

                    // 跳过特殊 token
                    if (!IsSpecialToken(token))
                    {
                        // Tokens are appended as they are, with no space between them, so any word
                        // separator must be part of the token text itself.
                        tokens.Append(token);
                    }
                }

                // 直接返回拼接的字符串
                var text = tokens.ToString();
                
                _logger.LogInfo($"[TokenDecoder] 解码完成: {text}");
                return text;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[TokenDecoder] 解码失败: {ex.Message}");
                throw new LocalASRException(
                    LocalASRErrorType.DecodeFailed,
                    $"解码失败: {ex.Message}",
                    ex
                );
            }
        }

        /// <summary>
        /// 判断是否为特殊 token
        /// </summary>
        private bool IsSpecialToken(string token)
        {
            // Besides the four named constants, any token that starts with < and ends with >
            // counts as special, such as <|zh|> or <>.
            return token == TOKEN_SOS ||
                   token == TOKEN_EOS ||
                   token == TOKEN_UNK ||
                   token == TOKEN_BLANK ||
                   (token.StartsWith("<") && token.EndsWith(">"));
        }

        /// <summary>
        /// 词表是否已加载
        /// </summary>
        public bool IsLoaded => _tokenMap.Count > 0;
    }
}
