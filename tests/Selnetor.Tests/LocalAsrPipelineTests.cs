/*
 * Runs LocalASRService end to end on a throwaway model directory. A hand-built ONNX graph, a
 * three-token vocabulary and an am.mvn file are written under a temp root, and
 * LocalAsrTestData.Setting points the config at that root and model id. A generated WAV of tones
 * and silence must then decode to a fixed string, including when the model is unloaded during a
 * running recognition. TinyOnnx writes the ONNX protobuf directly from tagged length-delimited and
 * varint fields, so no model tooling is needed.
 */
using System.Text;
using selnetor.Core.LocalASR;
using Xunit;
using Keys = selnetor.Core.ConfigManager.ConfigManager.SettingsKeys.LocalASR;

namespace Selnetor.Tests
{
    public class LocalAsrPipelineTests
    {
        [Fact]
        public async Task WavIsRecognizedWithTheChosenModelAndCtcRepeatsCollapse()
        {
            // 词表 0=<blank> 1=你 2=好；模型的 logits 为 LFR 帧中三组梅尔滤波器之和的相反数：
            // 你=10..19（450 Hz 附近），好=40..49（2200 Hz 附近），<blank>=70..79。
            // am.mvn 的缩放为 -1，只有做了 CMVN 能量最高的那组才胜出；静音时三者相等，取 <blank>
            string root = Path.Combine(Path.GetTempPath(), "selnetor-asr-" + Guid.NewGuid().ToString("N"));
            string modelDir = Path.Combine(root, "tiny");
            Directory.CreateDirectory(modelDir);
            // The 560 inputs are 7 stacked LFR frames of 80 mel bins, indexed as position * 80 +
            // bin; the 3 columns are the token logits.
            var weights = new float[560, 3];
            for (int pos = 0; pos < 7; pos++)
                for (int b = 0; b < 10; b++)
                {
                    weights[pos * 80 + 70 + b, 0] = -1;
                    weights[pos * 80 + 10 + b, 1] = -1;
                    weights[pos * 80 + 40 + b, 2] = -1;
                }
            File.WriteAllBytes(Path.Combine(modelDir, "model.onnx"), TinyOnnx.MatMul(weights));
            File.WriteAllText(Path.Combine(modelDir, "tokens.json"), "[\"<blank>\", \"你\", \"好\"]");
            // Repeats one value 560 times, once per input feature.
            string Row(string value) => "<LearnRateCoef> 0 [ " + string.Join(" ", Enumerable.Repeat(value, 560)) + " ]\n";
            // A shift of 8 followed by a scale of -1 maps each feature x to -(x + 8).
            File.WriteAllText(Path.Combine(modelDir, "am.mvn"),
                "<Nnet>\n<AddShift> 560 560\n" + Row("8") + "<Rescale> 560 560\n" + Row("-1") + "</Nnet>\n");

            double Tone(double hz, double t) => 0.5 * Math.Sin(2 * Math.PI * hz * t);
            // This produces 1.4 s at 16 kHz: 450 Hz for 0.3 s, 2200 Hz for 0.3 s, silence, 2200 Hz
            // again, then silence. The expected "你好好" shows that repeated frames of one token
            // collapse, while the blank during the gap keeps the two 好 segments apart.
            byte[] wav = LocalAsrTestData.Wav(16000, 1, 1.4, (t, _) =>
                t < 0.3 ? Tone(450, t) : t < 0.6 ? Tone(2200, t) : t < 0.9 ? 0 : t < 1.2 ? Tone(2200, t) : 0);

            using var modelPath = LocalAsrTestData.Setting(Keys.LOCAL_MODEL_PATH, root);
            using var modelId = LocalAsrTestData.Setting(Keys.LOCAL_MODEL_ID, "tiny");
            var service = LocalASRService.Shared;
            // Unloading first makes the service load the freshly written model chosen through the
            // settings, not one left loaded by another test.
            service.UnloadModel();
            try
            {
                string text = await service.RecognizeAudioAsync(wav);

                Assert.Equal("你好好", text);
                Assert.Equal("tiny", service.GetCurrentModelId());

                // 识别进行中卸载模型：卸载等推理结束，或推理前重新加载
                var running = service.RecognizeAudioAsync(wav);
                // UnloadModel is called while running is not yet awaited, so the two overlap, and
                // the recognition must still return the full text.
                service.UnloadModel();
                Assert.Equal("你好好", await running);
            }
            finally
            {
                // Leaves no model from the temp directory loaded for later tests.
                service.UnloadModel();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// 手写 ONNX protobuf：logits[1,T,V] = MatMul(speech[1,T,560], W)，另有不参与计算的 speech_lengths
        /// </summary>
        private static class TinyOnnx
        {
            public static byte[] MatMul(float[,] weights)
            {
                int rows = weights.GetLength(0), cols = weights.GetLength(1);
                var raw = new byte[rows * cols * 4];
                // BlockCopy flattens the 2-D array row by row, 4 bytes per float, for use as the
                // initializer's raw_data.
                Buffer.BlockCopy(weights, 0, raw, 0, raw.Length);
                // ONNX TensorProto fields: 1 dims (rows, then cols), 2 data type FLOAT, 8 name, 9
                // raw_data.
                byte[] tensor = Cat(Int(1, rows), Int(1, cols), Int(2, 1), Str(8, "W"), Bytes(9, raw));
                // NodeProto fields: 1 for each input, 2 output, 4 op_type.
                byte[] node = Cat(Str(1, "speech"), Str(1, "W"), Str(2, "logits"), Str(4, "MatMul"));
                // GraphProto fields: 1 node, 2 name, 5 initializer, 11 graph inputs, 12 graph
                // output; "T" is a symbolic time dimension.
                byte[] graph = Cat(Bytes(1, node), Str(2, "tiny"), Bytes(5, tensor),
                    Bytes(11, Value("speech", 1, Dim(1), Dim("T"), Dim(rows))),
                    Bytes(11, Value("speech_lengths", 6, Dim(1))),
                    Bytes(12, Value("logits", 1, Dim(1), Dim("T"), Dim(cols))));
                // ModelProto: field 1 ir_version 8, field 8 opset_import with version 13, field 7
                // the graph.
                return Cat(Int(1, 8), Bytes(8, Int(2, 13)), Bytes(7, graph));
            }

            /// <summary>
            /// Nests ValueInfoProto name and type → TypeProto tensor_type → element type (1 FLOAT,
            /// 6 INT32) and the shape's dims.
            /// </summary>
            private static byte[] Value(string name, int elemType, params byte[][] dims) =>
                Cat(Str(1, name), Bytes(2, Bytes(1, Cat(Int(1, elemType), Bytes(2, Cat(dims))))));

            private static byte[] Dim(long size) => Bytes(1, Int(1, size));
            private static byte[] Dim(string param) => Bytes(1, Str(2, param));
            private static byte[] Str(int field, string s) => Bytes(field, Encoding.UTF8.GetBytes(s));
            /// <summary>
            /// Length-delimited field: the tag is field &lt;&lt; 3 | 2, followed by the payload
            /// length as a varint and then the payload.
            /// </summary>
            private static byte[] Bytes(int field, byte[] payload) => Cat(Varint((ulong)field << 3 | 2), Varint((ulong)payload.Length), payload);
            /// <summary>
            /// Varint field: the tag is field &lt;&lt; 3 with wire type 0, followed by the value.
            /// </summary>
            private static byte[] Int(int field, long value) => Cat(Varint((ulong)field << 3), Varint((ulong)value));
            private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

            /// <summary>
            /// Emits seven bits at a time, lowest group first, with the high bit set on every byte
            /// except the last. For example, 300 becomes 0xAC 0x02.
            /// </summary>
            private static byte[] Varint(ulong value)
            {
                var bytes = new List<byte>();
                do
                {
                    byte b = (byte)(value & 0x7F);
                    value >>= 7;
                    bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
                } while (value != 0);
                return bytes.ToArray();
            }
        }
    }
}
