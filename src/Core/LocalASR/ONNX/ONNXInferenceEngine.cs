/*
 * Wraps one ONNX Runtime session: LoadModel checks that the native runtime files are present,
 * builds session options and opens the model. RunInference then turns a frame-by-feature matrix
 * into token ids, so it needs a successful LoadModel first. It fills each model input by matching
 * its name and reads only the first output, taking integer token ids as they are or greedily
 * decoding float logits. The result of the native-file check is held in static fields, so every
 * instance shares it and the check runs once per process. Failures from loading and inference
 * reach callers as LocalASRException with ModelLoadFailed or InferenceFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.ONNX
{
    /// <summary>
    /// ONNX Runtime 推理引擎
    /// 负责加载模型和执行推理
    /// </summary>
    public class ONNXInferenceEngine : IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Null until LoadModel succeeds, and null again after a failed load or Dispose;
        /// RunInference refuses to run while it is null.
        /// </summary>
        private InferenceSession? _session;
        private bool _disposed;
        
        // 原生库检查状态缓存
        private static bool _nativeLibraryChecked = false;
        /// <summary>
        /// Static, so the first check's outcome, found or not, holds for every engine for the rest
        /// of the process, and files placed later are not seen.
        /// </summary>
        private static bool _nativeLibraryAvailable = false;

        public ONNXInferenceEngine()
        {
            _logger = LoggerFactory.GetLogger("ONNXInferenceEngine");
        }

        /// <summary>
        /// 预先检查 ONNX Runtime 原生库是否可用
        /// </summary>
        private bool CheckNativeLibraries()
        {
            if (_nativeLibraryChecked)
            {
                return _nativeLibraryAvailable;
            }

            // The flag is set before the search so that even a check ending in an exception is not
            // repeated; such a check reports false.
            _nativeLibraryChecked = true;

            try
            {
                _logger.LogInfo("[ONNX] 检查 ONNX Runtime 原生库...");

                // 获取基础目录
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Searched in this order; a directory counts only if it holds both libraries, and
                // the first such directory ends the search.
                var searchPaths = new[]
                {
                    Path.Combine(baseDir, "runtimes", "win-x64", "native"),
                    Path.Combine(baseDir, "runtimes", "win-x86", "native"),
                    baseDir
                };

                var requiredLibs = new[] { "onnxruntime.dll", "onnxruntime_providers_shared.dll" };
                bool foundAllLibs = false;

                // 检查所有可能的路径
                foreach (var searchPath in searchPaths)
                {
                    if (Directory.Exists(searchPath))
                    {
                        _logger.LogInfo($"[ONNX] 检查路径: {searchPath}");
                        
                        bool allFound = true;
                        // The first missing library stops this directory's check, so libraries
                        // after it in the list are not logged for that directory.
                        foreach (var lib in requiredLibs)
                        {
                            var libPath = Path.Combine(searchPath, lib);
                            if (File.Exists(libPath))
                            {
                                var fileInfo = new FileInfo(libPath);
                                // Integer division rounds down, so a library under one megabyte is
                                // logged as 0 MB.
                                _logger.LogInfo($"[ONNX] 找到 {lib} ({fileInfo.Length / 1024 / 1024} MB)");
                            }
                            else
                            {
                                _logger.LogWarning($"[ONNX] 未找到 {lib} 在 {searchPath}");
                                allFound = false;
                                break;
                            }
                        }

                        if (allFound)
                        {
                            _logger.LogInfo($"[ONNX] 所有原生库都找到于: {searchPath}");
                            foundAllLibs = true;
                            break;
                        }
                    }
                }

                if (!foundAllLibs)
                {
                    _logger.LogError("[ONNX] 缺少必需的原生库文件");
                    _logger.LogError("[ONNX] 请确保 Microsoft.ML.OnnxRuntime NuGet 包已正确安装");
                    _nativeLibraryAvailable = false;
                    return false;
                }

                // 记录进程架构
                _logger.LogInfo($"[ONNX] 进程架构: {(Environment.Is64BitProcess ? "x64" : "x86")}");
                _logger.LogInfo($"[ONNX] 操作系统: {RuntimeInformation.OSDescription}");

                _nativeLibraryAvailable = true;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ONNX] 检查原生库时出错: {ex.Message}");
                _nativeLibraryAvailable = false;
                return false;
            }
        }

        /// <summary>
        /// 加载 ONNX 模型
        /// </summary>
        /// <param name="modelPath">模型文件路径</param>
        public void LoadModel(string modelPath)
        {
            try
            {
                // Every failure in this method, these argument checks included, is caught below
                // and rethrown as LocalASRException with ModelLoadFailed, with the original kept
                // as InnerException.
                if (string.IsNullOrEmpty(modelPath))
                    throw new ArgumentNullException(nameof(modelPath), "模型路径不能为空");

                if (!File.Exists(modelPath))
                    throw new FileNotFoundException($"模型文件不存在: {modelPath}");

                _logger.LogInfo($"[ONNX] 开始加载模型: {modelPath}");
                _logger.LogInfo($"[ONNX] 模型文件大小: {new FileInfo(modelPath).Length / 1024 / 1024} MB");

                // 首先检查原生库
                if (!CheckNativeLibraries())
                {
                    throw new Exception("ONNX Runtime 原生库不可用，请重新安装 Microsoft.ML.OnnxRuntime NuGet 包");
                }

                // 尝试创建 SessionOptions
                _logger.LogInfo("[ONNX] 正在创建 SessionOptions...");
                SessionOptions sessionOptions = null;
                
                try
                {
                    sessionOptions = new SessionOptions();
                    _logger.LogInfo("[ONNX] SessionOptions 创建成功");
                }
                catch (Exception ex1)
                {
                    _logger.LogError($"[ONNX] 创建 SessionOptions 失败: {ex1.GetType().Name} - {ex1.Message}");
                    // Creating the options is the first call into the runtime in this method, so a
                    // runtime that cannot start fails here; this wrapped exception is then wrapped
                    // again by the outer handler.
                    throw new Exception($"无法创建 ONNX Runtime 会话选项。这可能是由于：\n" +
                        $"1. 缺少 Visual C++ Redistributable\n" +
                        $"2. ONNX Runtime 原生库损坏\n" +
                        $"3. 平台架构不匹配\n\n" +
                        $"详细错误: {ex1.Message}", ex1);
                }
                // The session copies its options when it is created, so they are released when
                // this load ends, whether it succeeds or fails.
                using var sessionOptionsScope = sessionOptions;

                // 尝试设置优化选项（如果失败则使用默认值）
                try
                {
                    // Each option is set in its own try, so a failure leaves that option at the
                    // runtime default and loading goes on.
                    sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC;
                    _logger.LogInfo("[ONNX] 已设置基础图优化");
                }
                catch (Exception ex2)
                {
                    _logger.LogWarning($"[ONNX] 设置图优化失败，使用默认值: {ex2.Message}");
                }
                
                // 尝试设置线程数（可选）
                try
                {
                    // Half the logical processors, but at least one: 8 processors give 4 threads,
                    // and 1 processor gives 0, which is raised to 1.
                    int threadCount = Math.Max(1, Environment.ProcessorCount / 2);
                    sessionOptions.IntraOpNumThreads = threadCount;
                    _logger.LogInfo($"[ONNX] 已设置线程数: {threadCount}");
                }
                catch (Exception ex3)
                {
                    _logger.LogWarning($"[ONNX] 设置线程数失败，使用默认值: {ex3.Message}");
                }

                // 创建推理会话
                _logger.LogInfo("[ONNX] 正在创建推理会话...");
                // A session from an earlier load is released before the new one replaces it.
                _session?.Dispose();
                // If creating the session throws, the outer handler leaves the engine with no
                // session.
                _session = new InferenceSession(modelPath, sessionOptions);

                _logger.LogInfo("[ONNX] 模型加载成功");
                
                // 打印模型信息（可选）
                try
                {
                    // Logging the model's inputs and outputs is optional; if it fails, only a
                    // warning is logged and the load still counts as successful.
                    LogModelInfo();
                }
                catch (Exception ex4)
                {
                    _logger.LogWarning($"[ONNX] 打印模型信息失败: {ex4.Message}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ONNX] 模型加载失败: {ex.GetType().Name} - {ex.Message}");
                _logger.LogError($"[ONNX] 堆栈跟踪: {ex.StackTrace}");
                
                // 确保资源被释放
                if (_session != null)
                {
                    try
                    {
                        // Any failure, even one before the new session was created, also releases
                        // the session from an earlier load, so a failed load leaves no model
                        // loaded.
                        _session.Dispose();
                        _session = null;
                    }
                    catch { }
                }
                
                throw new LocalASRException(
                    LocalASRErrorType.ModelLoadFailed,
                    $"模型加载失败: {ex.Message}",
                    ex
                );
            }
        }

        /// <summary>
        /// 执行推理
        /// </summary>
        /// <param name="audioFeatures">音频特征</param>
        /// <returns>Token ID 数组</returns>
        public int[] RunInference(float[][] audioFeatures)
        {
            if (_session == null)
                throw new LocalASRException(LocalASRErrorType.InferenceFailed, "模型未加载");

            try
            {
                // Rows are time frames and columns are features; an empty array fails at
                // audioFeatures[0] and reaches the caller as InferenceFailed.
                var seqLength = audioFeatures.Length;  // 时间帧数
                var featDim = audioFeatures[0].Length;  // 特征维度

                _logger.LogInfo($"[ONNX] 开始推理，输入形状: [{seqLength}, {featDim}]");
                _logger.LogInfo($"[ONNX] 模型期望的输入:");
                foreach (var input in _session.InputMetadata)
                {
                    string dimensions = string.Join(", ", input.Value.Dimensions);
                    _logger.LogInfo($"  - {input.Key}: [{dimensions}]");
                }

                // 创建输入张量
                var inputTensor = CreateInputTensor(audioFeatures);

                // 创建推理输入
                var inputs = new List<NamedOnnxValue>();
                
                // 添加主要输入
                foreach (var input in _session.InputMetadata)
                {
                    // Each declared input gets a value chosen by case-sensitive substring tests on
                    // its name, and the order of the tests settles overlaps: speech_lengths
                    // contains both speech and length, so the length exclusion sends it to the
                    // length branch with the frame count.
                    var inputName = input.Key;
                    
                    // 主要特征输入
                    if ((inputName.Contains("speech") || inputName.Contains("audio") || 
                         inputName.Contains("feature")) && !inputName.Contains("length"))
                    {
                        inputs.Add(NamedOnnxValue.CreateFromTensor(inputName, inputTensor));
                        _logger.LogInfo($"[ONNX] 添加输入: {inputName} (音频特征)");
                    }
                    // 长度输入
                    else if (inputName.Contains("length"))
                    {
                        // Shape [1] holding the frame count, so 200 frames give the value 200.
                        var lengthTensor = new DenseTensor<int>(new[] { 1 });
                        lengthTensor[0] = seqLength;
                        inputs.Add(NamedOnnxValue.CreateFromTensor(inputName, lengthTensor));
                        _logger.LogInfo($"[ONNX] 添加输入: {inputName} (特征长度={seqLength})");
                    }
                    // 附加输入：文本归一化方式 / 语言标签
                    else if (inputName.Contains("textnorm") || inputName.Contains("text_norm") ||
                             inputName.Contains("language") || inputName.Contains("lang"))
                    {
                        // 默认以 0 传入
                        var normTensor = new DenseTensor<int>(new[] { 1 });
                        normTensor[0] = 0;
                        inputs.Add(NamedOnnxValue.CreateFromTensor(inputName, normTensor));
                        _logger.LogInfo($"[ONNX] 添加输入: {inputName} (默认值=0)");
                    }
                    else
                    {
                        // Every declared input receives some value, so Run is never called with
                        // one missing; names the tests above do not recognise get a single int32
                        // zero.
                        _logger.LogWarning($"[ONNX] 未知输入: {inputName}，尝试提供默认 int32 值");
                        var defaultTensor = new DenseTensor<int>(new[] { 1 });
                        defaultTensor[0] = 0;
                        inputs.Add(NamedOnnxValue.CreateFromTensor(inputName, defaultTensor));
                    }
                }
                _logger.LogInfo($"[ONNX] 共准备了 {inputs.Count} 个输入");

                // 执行推理
                using var results = _session.Run(inputs);
                // Only the first output is read, and any further outputs are ignored.
                var output = results.FirstOrDefault();

                if (output == null)
                {
                    _logger.LogError("[ONNX] 推理返回了空结果。");
                    throw new LocalASRException(LocalASRErrorType.InferenceFailed, "推理返回了空结果。");
                }

                int[] tokenIds;
                
                // The declared element type of that output, not its name, decides how token ids
                // are read.
                var elementType = _session.OutputMetadata[output.Name].ElementType;
                _logger.LogInfo($"[ONNX] 正在读取输出 '{output.Name}' (类型: {elementType})");

                if (elementType == typeof(long)) // int64
                {
                    var tensor = output.AsEnumerable<long>();
                    if (tensor == null)
                        throw new InvalidOperationException($"无法将输出 '{output.Name}' 转换为 Enumerable<long>。");
                    // Each int64 id is cast to int unchecked, which keeps only the low 32 bits of
                    // larger values.
                    tokenIds = tensor.Select(x => (int)x).ToArray();
                }
                else if (elementType == typeof(int)) // int32
                {
                    var tensor = output.AsEnumerable<int>();
                    if (tensor == null)
                        throw new InvalidOperationException($"无法将输出 '{output.Name}' 转换为 Enumerable<int>。");
                    tokenIds = tensor.ToArray();
                }
                else if (elementType == typeof(float)) // float32 - e.g. logits from CTC models
                {
                    // 如果模型直接输出 float logits，需在此处执行 ArgMax 解码
                    _logger.LogInfo("[ONNX] 输出为 float (logits)，执行 ArgMax 解码...");

                    var logitsTensor = output.AsTensor<float>();
                    var dims = logitsTensor.Dimensions;
                    // Only a rank-3 tensor with batch size 1 is accepted; any other shape throws
                    // and surfaces as InferenceFailed.
                    if (dims.Length != 3 || dims[0] != 1)
                    {
                        var shape = string.Join(", ", dims.ToArray());
                        throw new InvalidOperationException($"ONNX 输出 logits 的形状不受支持: [{shape}]。期望形状为 [1, sequence_length, vocab_size]。");
                    }

                    var sequenceLength = dims[1];
                    var vocabSize = dims[2];

                    var tokens = new List<int>(sequenceLength);

                    // Greedy CTC decoding: each time step takes the index of its largest logit,
                    // and a step repeating the previous step's index is dropped, so repeats
                    // collapse before the decoder drops blanks (tokens written in angle brackets).
                    int previousToken = -1;
                    // For per-step winners 3, 3, 0, 3, 5, the second 3 repeats its predecessor and
                    // is dropped, giving 3, 0, 3, 5; the last 3 stays because 0 came between.
                    for (int i = 0; i < sequenceLength; i++)
                    {
                        float maxLogit = float.MinValue;
                        int maxToken = -1;

                        for (int j = 0; j < vocabSize; j++)
                        {
                            var logit = logitsTensor[0, i, j];
                            if (logit > maxLogit)
                            {
                                maxLogit = logit;
                                maxToken = j;
                            }
                        }

                        // maxToken stays -1 only when no logit beats float.MinValue, as in a row
                        // of NaN or negative infinity; such a step adds nothing and resets the
                        // repeat check.
                        if (maxToken != -1 && maxToken != previousToken)
                        {
                            tokens.Add(maxToken);
                        }
                        previousToken = maxToken;
                    }

                    tokenIds = tokens.ToArray();
                }
                else
                {
                    var errorMessage = $"不支持的 ONNX 输出类型: {elementType}。模型应输出 int32, int64 或 float32 的张量。";
                    _logger.LogError($"[ONNX] {errorMessage}");
                    throw new LocalASRException(LocalASRErrorType.InferenceFailed, errorMessage);
                }

                _logger.LogInfo($"[ONNX] 推理完成，输出 Token 数: {tokenIds.Length}");
                return tokenIds;
            }
            catch (LocalASRException)
            {
                // Errors already typed above, such as the empty-result and unsupported-type cases,
                // pass through unwrapped so their category and message are kept.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ONNX] 推理失败: {ex.Message}");
                _logger.LogError($"[ONNX] 错误类型: {ex.GetType().Name}");
                if (ex.InnerException != null)
                {
                    _logger.LogError($"[ONNX] 内部错误: {ex.InnerException.Message}");
                }
                throw new LocalASRException(
                    LocalASRErrorType.InferenceFailed,
                    $"推理失败: {ex.Message}",
                    ex
                );
            }
        }

        /// <summary>
        /// 根据音频特征创建输入张量
        /// 形状为 [batch_size, time_steps, feat_dim]
        /// </summary>
        /// <param name="audioFeatures">音频特征</param>
        /// <returns>输入张量</returns>
        private Tensor<float> CreateInputTensor(float[][] audioFeatures)
        {
            // For example, 100 frames of 80 features become a [1, 100, 80] tensor, copied row by
            // row.
            var seqLength = audioFeatures.Length;
            // Every row is assumed to be as long as the first: a shorter row throws on the missing
            // index, and the extra values in a longer row are not copied.
            var featDim = audioFeatures[0].Length;
            
            // 使用标准 3D 张量格式 [batch_size, time_steps, feat_dim]
            var tensor = new DenseTensor<float>(new[] { 1, seqLength, featDim });
            for (int i = 0; i < seqLength; i++)
            {
                for (int j = 0; j < featDim; j++)
                {
                    tensor[0, i, j] = audioFeatures[i][j];
                }
            }
            
            return tensor;
        }

        /// <summary>
        /// 打印模型信息
        /// </summary>
        private void LogModelInfo()
        {
            try
            {
                // 打印输入信息
                _logger.LogInfo("[ONNX] 模型输入信息:");
                // Reads the session, so it is called only right after one has been created.
                foreach (var input in _session.InputMetadata)
                {
                    var dims = string.Join(", ", input.Value.Dimensions.Select(d => d.ToString()));
                    _logger.LogInfo($"  - {input.Key}: {input.Value.ElementType} [{dims}]");
                }

                // 打印输出信息
                _logger.LogInfo("[ONNX] 模型输出信息:");
                foreach (var output in _session.OutputMetadata)
                {
                    var dims = string.Join(", ", output.Value.Dimensions.Select(d => d.ToString()));
                    _logger.LogInfo($"  - {output.Key}: {output.Value.ElementType} [{dims}]");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[ONNX] 打印模型信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Later calls return at once, and the flag is set even when releasing the session
            // throws, so release is attempted only once.
            if (_disposed)
                return;

            try
            {
                _session?.Dispose();
                _session = null;
                _logger.LogInfo("[ONNX] 模型已卸载");
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ONNX] 释放资源失败: {ex.Message}");
            }

            _disposed = true;
        }
    }
}
