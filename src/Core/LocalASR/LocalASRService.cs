/*
 * Lazily creates a single shared service that turns raw audio bytes into recognized text with a
 * locally stored ONNX model. InitializeModel loads the model, its token table and the CMVN
 * parameters together. It runs either ahead of time, when PreloadModel starts it on a background
 * task, or on demand from RecognizeAudioAsync, and UnloadModel releases the loaded state again.
 * The engine, decoder, normalizer, both flags and the model id are only changed under one lock,
 * which inference also holds, so loading, inference and unloading never overlap. Each recognition
 * passes the audio through preprocessing, PCM normalization, Fbank, LFR stacking and CMVN before
 * the ONNX run and token decoding.
 */
using System;
using System.Threading.Tasks;
using selnetor.Core.ConfigManager;
using selnetor.Core.LocalASR.Audio;
using selnetor.Core.LocalASR.Management;
using selnetor.Core.LocalASR.Models;
using selnetor.Core.LocalASR.ONNX;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR
{
    /// <summary>
    /// 本地ASR服务（核心服务类）
    /// </summary>
    public class LocalASRService
    {
        private readonly ILogger _logger;
        
        // ONNX 推理引擎
        private ONNXInferenceEngine? _inferenceEngine;
        private TokenDecoder? _tokenDecoder;
        
        // Fbank 特征提取器和后处理器
        private LFRProcessor? _lfrProcessor;
        private CMVNNormalizer? _cmvnNormalizer;
        
        // 模型加载状态
        private bool _isModelLoaded;
        /// <summary>
        /// Stays true from the moment PreloadModel reserves a load until its background task
        /// finishes or fails; UnloadModel clears it to call off a preload that has not started
        /// loading.
        /// </summary>
        private bool _isPreloading;
        /// <summary>
        /// Guards the engine, decoder, normalizer, both flags and the model id, and is also held
        /// for the whole of each inference.
        /// </summary>
        private readonly object _modelLock = new object();
        
        // 当前使用的模型
        private string? _currentModelId;

        /// <summary>
        /// Lazy with its default mode runs the constructor once, on the first read of Shared, even
        /// when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<LocalASRService> _instance =
            new Lazy<LocalASRService>(() => new LocalASRService());
        
        /// <summary>
        /// 单例实例（延迟初始化，避免构造函数失败）
        /// </summary>
        public static LocalASRService Shared
        {
            get
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// 私有构造函数（延迟初始化昂贵资源）
        /// </summary>
        private LocalASRService()
        {
            // The LFR processor and CMVN normalizer exist before any model is loaded; the LFR
            // processor is never replaced, while UnloadModel swaps in a fresh normalizer.
            _logger = LoggerFactory.GetLogger("LocalASRService");

            // 初始化 LFR 处理器（7帧窗口, 6帧步长）
            _lfrProcessor = new LFRProcessor(7, 6);
            
            // 初始化 CMVN 归一化器
            _cmvnNormalizer = new CMVNNormalizer();

            _logger.LogInfo("[LocalASR] 服务初始化完成");
        }
        
        /// <summary>
        /// 检查模型是否可用
        /// </summary>
        public bool IsModelAvailable()
        {
            // InitializeModel reads the same setting with the same default, so the id checked here
            // is the one that gets loaded unless the setting changes in between.
            string modelId = ConfigManager.ConfigManager.Shared.GetString(ConfigManager.ConfigManager.SettingsKeys.LocalASR.LOCAL_MODEL_ID, "sensevoice");
            return AvailableModelsManager.Shared.IsModelDownloaded(modelId);
        }
        
        /// <summary>
        /// 预加载模型
        /// 在后台线程中预加载 ASR 模型，避免录音时等待加载
        /// </summary>
        public void PreloadModel()
        {
            lock (_modelLock)
            {
                // The flags are checked and set under the lock; the load itself runs later on a
                // background task, so callers are not blocked for the whole load.
                if (_isModelLoaded || _isPreloading)
                {
                    _logger.LogInfo("[LocalASR] 模型已加载或正在加载，跳过");
                    return;
                }
                
                if (!IsModelAvailable())
                {
                    _logger.LogWarning("[LocalASR] 模型未下载，无法预加载");
                    return;
                }

                // Setting the flag under the same lock as the checks means two concurrent
                // PreloadModel calls start only one background task.
                _isPreloading = true;
            }
            
            // 在后台线程预加载
            Task.Run(() =>
            {
                try
                {
                    lock (_modelLock)
                    {
                        // The load holds _modelLock, like the one started from RecognizeAudioAsync,
                        // so the two never overlap; a model loaded or unloaded meanwhile is skipped.
                        if (_isPreloading && !_isModelLoaded)
                        {
                            InitializeModel();
                        }
                        // Cleared whether or not the load ran, so a later PreloadModel call can
                        // try again.
                        _isPreloading = false;
                        _logger.LogInfo("[LocalASR] ✅ 模型预加载完成");
                    }
                }
                catch (Exception ex)
                {
                    // A failed load leaves _isModelLoaded false, so the next RecognizeAudioAsync
                    // call tries the load again on demand.
                    lock (_modelLock)
                    {
                        _isPreloading = false;
                    }
                    _logger.LogError("[LocalASR] ❌ 模型预加载失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 卸载模型
        /// 立即释放内存
        /// </summary>
        public void UnloadModel()
        {
            lock (_modelLock)
            {
                // A preload that has not taken the lock yet is called off; one that is loading
                // holds the lock, so this waits and then unloads its model.
                _isPreloading = false;
                if (!_isModelLoaded)
                {
                    return;
                }
                
                try
                {
                    // 销毁 ONNX 推理引擎
                    _inferenceEngine?.Dispose();
                    // Clearing the reference keeps a later InitializeModel from disposing the same
                    // engine a second time.
                    _inferenceEngine = null;
                    
                    // 销毁 Token 解码器
                    _tokenDecoder = null;
                    
                    // 重置 CMVN 归一化器（清空数据）
                    _cmvnNormalizer = new CMVNNormalizer();
                    
                    _isModelLoaded = false;
                    // Cleared together with the flag, so GetCurrentModelId returns null once
                    // nothing is loaded.
                    _currentModelId = null;
                    
                    _logger.LogInfo("[LocalASR] ✅ 模型已卸载，内存已释放");
                }
                catch (Exception ex)
                {
                    _logger.LogError("[LocalASR] 卸载模型失败: " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// 识别音频文件
        /// </summary>
        public async Task<string> RecognizeAudioAsync(byte[] audioData)
        {
            try
            {
                // A null audioData throws here and reaches the caller as a LocalASRException of
                // type Unknown.
                _logger.LogInfo($"[LocalASR] 开始识别音频，大小: {audioData.Length} bytes");
                
                // 确保模型已加载
                lock (_modelLock)
                {
                    // This check and any load run on the calling thread before the first await, so
                    // the caller waits for the whole model load.
                    if (!_isModelLoaded)
                    {
                        _logger.LogInfo("[LocalASR] 模型未加载，开始即时加载");
                        InitializeModel();
                    }
                }
                
                // 在后台线程执行推理（避免阻塞 UI）
                return await Task.Run(() =>
                {
                    // Inference holds the lock, so UnloadModel waits for it; a model unloaded since
                    // the check above is loaded again.
                    lock (_modelLock)
                    {
                        if (!_isModelLoaded)
                        {
                            InitializeModel();
                        }
                        return RunInference(audioData);
                    }
                });
            }
            catch (LocalASRException)
            {
                // LocalASRException from loading or inference passes through unchanged, keeping
                // its ModelLoadFailed or InferenceFailed type; only other exceptions become
                // Unknown.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError("[LocalASR] 识别失败: " + ex.Message);
                throw new LocalASRException(
                    LocalASRErrorType.Unknown,
                    "识别失败: " + ex.Message,
                    ex
                );
            }
        }
        
        /// <summary>
        /// 初始化模型
        /// </summary>
        private void InitializeModel()
        {
            try
            {
                string modelId = ConfigManager.ConfigManager.Shared.GetString(ConfigManager.ConfigManager.SettingsKeys.LocalASR.LOCAL_MODEL_ID, "sensevoice");
                // The id is recorded before loading succeeds, so after a failed load it names the
                // model that was attempted while _isModelLoaded stays false.
                _currentModelId = modelId;
                
                // 获取模型文件路径
                ModelPathManager pathManager = ModelPathManager.Shared;
                string modelPath = pathManager.GetModelFilePath(modelId, "model.onnx");
                string tokenPath = pathManager.GetModelFilePath(modelId, "tokens.json");
                // tokens.json is preferred; tokens.txt is then used without checking that it
                // exists, and the LoadFromFile result below decides.
                if (!System.IO.File.Exists(tokenPath))
                {
                    tokenPath = pathManager.GetModelFilePath(modelId, "tokens.txt");
                }
                string cmvnPath = pathManager.GetModelFilePath(modelId, "am.mvn");
                
                _logger.LogInfo($"[LocalASR] 模型路径: {modelPath}");
                
                // 加载 ONNX 模型（先释放上次加载失败时留下的引擎）
                _inferenceEngine?.Dispose();
                _inferenceEngine = new ONNXInferenceEngine();
                // A loader failure here becomes a ModelLoadFailed LocalASRException through the
                // generic catch below.
                _inferenceEngine.LoadModel(modelPath);
                
                // 加载 Token 词表
                _tokenDecoder = new TokenDecoder();
                // A false return aborts the load with the new engine still assigned; the next
                // attempt disposes it at the start.
                if (!_tokenDecoder.LoadFromFile(tokenPath))
                {
                    throw new LocalASRException(
                        LocalASRErrorType.ModelLoadFailed,
                        "加载 Token 词表失败"
                    );
                }
                
                // 加载 CMVN 参数
                if (System.IO.File.Exists(cmvnPath))
                {
                    // A missing am.mvn is not an error: the model still counts as loaded, with
                    // only a warning logged.
                    _cmvnNormalizer.LoadFromFile(cmvnPath);
                }
                else
                {
                    _logger.LogWarning($"[LocalASR] CMVN 文件不存在，跳过归一化");
                }
                
                // Set only after every step above has succeeded, so a partial load is never
                // reported as loaded.
                _isModelLoaded = true;
                _logger.LogInfo($"[LocalASR] 模型初始化完成");
            }
            catch (LocalASRException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError("[LocalASR] 模型初始化失败: " + ex.Message);
                throw new LocalASRException(
                    LocalASRErrorType.ModelLoadFailed,
                    "模型初始化失败: " + ex.Message,
                    ex
                );
            }
        }
        
        /// <summary>
        /// 执行推理（核心流程）
        /// </summary>
        private string RunInference(byte[] audioData)
        {
            try
            {
                // 流程：音频预处理 → PCM 归一化 → Fbank → LFR → CMVN → ONNX 推理
                _logger.LogInfo("[LocalASR] [1/6] 音频预处理");
                // Each step takes the previous step's output, so the order below cannot change.
                byte[] wavData = AudioPreprocessor.Shared.ProcessAudio(audioData, "wav");
                
                _logger.LogInfo("[LocalASR] [2/6] PCM 归一化");
                float[] normalizedPCM = AudioPreprocessor.Shared.NormalizePCM(wavData);
                
                _logger.LogInfo("[LocalASR] [3/6] Fbank 特征提取");
                // A new extractor is built for each call with fixed settings, so no Fbank state
                // carries over between recognitions.
                var fbankExtractor = new FbankFeatureExtractor(16000, 80, 512, 160, 400);
                float[][] fbankFeatures = fbankExtractor.ExtractFeatures(normalizedPCM);
                
                _logger.LogInfo("[LocalASR] [4/6] LFR 处理");
                // The null-forgiving operators rely on the constructor and on InitializeModel,
                // which runs under the same lock before any inference.
                float[][] stackedFbank = _lfrProcessor!.Process(fbankFeatures);
                
                _logger.LogInfo("[LocalASR] [5/6] CMVN 归一化");
                float[][] normalizedFbank = _cmvnNormalizer!.Normalize(stackedFbank);
                
                _logger.LogInfo("[LocalASR] [6/6] ONNX 推理");
                int[] outputTokens = _inferenceEngine!.RunInference(normalizedFbank);
                string finalResult = _tokenDecoder!.Decode(outputTokens);
                
                _logger.LogInfo("[LocalASR] ✅ 识别完成: " + finalResult);
                return finalResult;
            }
            catch (LocalASRException)
            {
                // Errors already typed further down keep their type; anything else is reported as
                // InferenceFailed.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError("[LocalASR] 推理失败: " + ex.Message);
                throw new LocalASRException(
                    LocalASRErrorType.InferenceFailed,
                    "推理失败: " + ex.Message,
                    ex
                );
            }
        }
        
        /// <summary>
        /// 是否已加载模型
        /// </summary>
        public bool IsModelLoaded()
        {
            lock (_modelLock)
            {
                // The value can change as soon as the lock is released, so a true result does not
                // keep the model loaded.
                return _isModelLoaded;
            }
        }
        
        /// <summary>
        /// 获取当前模型ID
        /// </summary>
        public string? GetCurrentModelId()
        {
            lock (_modelLock)
            {
                return _currentModelId;
            }
        }
    }
}
