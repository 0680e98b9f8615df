/*
 * Exposes the app's shared services through one lazily created singleton, which can be reached as
 * Shared or Instance. Initialize fills the public properties in a fixed order from each service's
 * own Shared instance and then marks the manager initialized; later calls only log a warning. The
 * Get methods and convenience methods throw InvalidOperationException until Initialize has
 * succeeded, while the properties can be read at any time and are null before that.
 */
using System;
using selnetor.Utils.Logger;
using selnetor.Core.ConfigManager;
using selnetor.Services.AuthService;
using selnetor.Services.HotwordService;
using selnetor.Services.QASRService;

namespace selnetor.Core
{
    /// <summary>
    /// 服务管理器
    /// 统一管理服务生命周期、依赖注入和资源释放
    /// </summary>
    public class ServiceManager
    {
        #region 单例实现

        private static readonly Lazy<ServiceManager> _instance =
            new Lazy<ServiceManager>(() => new ServiceManager());

        /// <summary>
        /// Shared and Instance both read the same Lazy value, so they always return the same
        /// object.
        /// </summary>
        public static ServiceManager Shared => _instance.Value;

        /// <summary>
        /// 兼容旧代码的静态实例引用
        /// 这些属性现在都转发到单例实例上，保证旧代码仍然工作
        /// </summary>
        public static ServiceManager Instance => _instance.Value;
        #endregion

        #region 服务字段

        private readonly ILogger _logger;
        /// <summary>
        /// This flag is set only at the end of a successful Initialize, and nothing here ever
        /// clears it.
        /// </summary>
        private bool _isInitialized;

        #endregion

        #region 服务属性

        /// <summary>
        /// 认证服务
        /// 负责用户登录、JWT刷新和身份验证
        /// </summary>
        public AuthService AuthService { get; private set; }

        /// <summary>
        /// 热词服务
        /// 负责热词组管理、热词查询和删除功能
        /// </summary>
        public HotwordService HotwordService { get; private set; }

        /// <summary>
        /// 语音识别服务
        /// 负责语音转文本功能（批量 QASR）
        /// </summary>
        public QASRService QASRService { get; private set; }

        /// <summary>
        /// 配置管理器
        /// 负责应用程序配置的加载、保存和管理
        /// </summary>
        public selnetor.Core.ConfigManager.ConfigManager ConfigManager { get; private set; }

        /// <summary>
        /// API客户端
        /// 负责与后端API的HTTP通信
        /// </summary>
        public APIClient APIClient { get; private set; }

        #endregion

        #region 构造函数

        /// <summary>
        /// 私有构造函数，防止外部直接创建实例
        /// </summary>
        private ServiceManager()
        {
            _logger = LoggerFactory.GetLogger("ServiceManager");
        }

        #endregion

        #region 初始化方法

        /// <summary>
        /// 初始化服务管理器
        /// 创建并配置所有服务实例
        /// </summary>
        public void Initialize()
        {
            // Repeated calls return early, so each property is assigned only once per process.
            if (_isInitialized)
            {
                _logger.LogWarning("服务管理器已经初始化，跳过重复初始化");
                return;
            }

            try
            {
                _logger.LogInfo("开始初始化服务管理器...");

                // 创建核心服务（按依赖顺序）
                // 1. 配置管理器（基础服务）
                ConfigManager = selnetor.Core.ConfigManager.ConfigManager.Shared;
                _logger.LogInfo("配置管理器初始化完成");

                // 2. API客户端（依赖配置管理器）
                APIClient = APIClient.Shared;
                _logger.LogInfo("API客户端初始化完成");

                // 3. 认证服务（依赖配置管理器和API客户端）
                AuthService = AuthService.Shared;
                _logger.LogInfo("认证服务初始化完成");

                // 4. 热词服务（依赖认证服务和API客户端）
                HotwordService = HotwordService.Shared;
                _logger.LogInfo("热词服务初始化完成");

                // 5. 语音识别服务（依赖认证服务和配置管理器）
                QASRService = selnetor.Services.QASRService.QASRService.Shared;
                _logger.LogInfo("语音识别服务初始化完成");

                // The flag is set only after all five assignments succeed. A failure part way
                // leaves it false so Initialize can be retried, but properties assigned before the
                // failure keep their values.
                _isInitialized = true;
                _logger.LogInfo("服务管理器初始化完成");
            }
            catch (Exception ex)
            {
                _logger.LogError($"服务管理器初始化失败: {ex.Message}");
                // The original exception is kept as the inner exception, so callers can still
                // inspect the real cause.
                throw new InvalidOperationException("服务管理器初始化失败", ex);
            }
        }

        /// <summary>
        /// 检查服务管理器是否已初始化
        /// </summary>
        public bool IsInitialized => _isInitialized;

        #endregion

        #region 服务访问方法

        /// <summary>
        /// 确保服务已初始化
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("服务管理器尚未初始化，请先调用 InitializeAsync() 方法");
            }
        }

        /// <summary>
        /// 获取认证服务
        /// </summary>
        public AuthService GetAuthService()
        {
            // Each getter calls EnsureInitialized before returning, so it never hands back a
            // property before Initialize has filled it.
            EnsureInitialized();
            return AuthService;
        }

        /// <summary>
        /// 获取热词服务
        /// </summary>
        public HotwordService GetHotwordService()
        {
            EnsureInitialized();
            return HotwordService;
        }

        /// <summary>
        /// 获取语音识别服务
        /// </summary>
        public QASRService GetQASRService()
        {
            EnsureInitialized();
            return QASRService;
        }

        /// <summary>
        /// 获取配置管理器
        /// </summary>
        public selnetor.Core.ConfigManager.ConfigManager GetConfigManager()
        {
            EnsureInitialized();
            return ConfigManager;
        }

        /// <summary>
        /// 获取API客户端
        /// </summary>
        public APIClient GetAPIClient()
        {
            EnsureInitialized();
            return APIClient;
        }

        #endregion

        #region 便捷方法

        /// <summary>
        /// 快速检查用户是否已登录
        /// </summary>
        public bool IsUserLoggedIn()
        {
            EnsureInitialized();
            // Logged in here only means the config manager returns a non-empty JWT token. The
            // token's validity or expiry is not checked.
            return !string.IsNullOrEmpty(ConfigManager.GetJWTToken());
        }

        /// <summary>
        /// 快速登出用户
        /// </summary>
        public void LogoutUser()
        {
            EnsureInitialized();
            // The check runs first, so this throws before reaching AuthService when Initialize has
            // not succeeded.
            AuthService.Logout();
            _logger.LogInfo("用户已通过服务管理器登出");
        }

        #endregion

        #region 资源释放

        /// <summary>
        /// 释放所有服务资源
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
