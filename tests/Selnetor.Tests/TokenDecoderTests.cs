/*
 * Checks that TokenDecoder loads each supported vocabulary file format, including an upper-case
 * .JSON extension. It also checks what a failed load does to a vocabulary loaded earlier. Each
 * test writes its input to a uniquely named temp file and deletes it afterwards.
 */
using selnetor.Core.LocalASR.ONNX;
using Xunit;

namespace Selnetor.Tests
{
    public class TokenDecoderTests
    {
        /// <summary>
        /// 每种词表格式读入后，ID 1,2,3 解码为“你好”；尖括号特殊 token 与未知 ID 被丢弃
        /// </summary>
        [Theory]
        [InlineData(".txt", "<blank>\n你\n\n好\n")]                        // 每行一个 token，空行也占一个 ID
        [InlineData(".txt", "<unk> 0\n你 1\n好 3\n")]                      // "token id"
        [InlineData(".json", "{\"0\": \"<s>\", \"1\": \"你\", \"3\": \"好\"}")] // ID -> token
        [InlineData(".JSON", "{\"你\": 1, \"<|zh|>\": 2, \"好\": \"3\"}")]    // token -> ID（数字或数字文本）
        [InlineData(".json", "[\"<blank>\", \"你\", 7, \"好\"]")]              // 数组下标即 ID，非字符串也占下标
        public void EachVocabularyFormatDecodes(string extension, string content)
        {
            string path = Path.Combine(Path.GetTempPath(), $"tokens-{Guid.NewGuid():N}{extension}");
            File.WriteAllText(path, content);
            try
            {
                var decoder = new TokenDecoder();
                Assert.True(decoder.LoadFromFile(path));
                // Trace for the first case: ID 0 is <blank> and is dropped, 1 is 你, 2 is the empty
                // line and adds nothing, 3 is 好, and 99 has no entry.
                Assert.Equal("你好", decoder.Decode(new[] { 0, 1, 2, 3, 99 }));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("{}")]
        [InlineData("{\"你\": 1.5}")]
        [InlineData(null)]
        public void AFailedLoadLeavesNoVocabulary(string? json)
        {
            string good = Path.Combine(Path.GetTempPath(), $"tokens-{Guid.NewGuid():N}.txt");
            string bad = Path.Combine(Path.GetTempPath(), $"tokens-{Guid.NewGuid():N}.json");
            File.WriteAllText(good, "你\n好\n");
            if (json != null) File.WriteAllText(bad, json);
            try
            {
                var decoder = new TokenDecoder();
                Assert.True(decoder.LoadFromFile(good));

                // A missing file (the null case) keeps the earlier vocabulary, which still decodes
                // to 你好. An existing file holding an empty object or a non-integer ID leaves the
                // decoder unloaded, so decoding gives an empty string.
                Assert.False(decoder.LoadFromFile(bad));
                Assert.Equal(json == null, decoder.IsLoaded);
                Assert.Equal(json == null ? "你好" : "", decoder.Decode(new[] { 0, 1 }));
            }
            finally
            {
                File.Delete(good);
                File.Delete(bad);
            }
        }
    }
}
