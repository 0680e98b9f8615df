/*
 * Starts the WPF application as a single instance, brings up the shared services and tears them
 * down on exit. OnStartup first claims a named mutex through CheckSingleInstance. A second
 * instance shows a notice and shuts down before the base startup or any service initialization
 * runs. InitializeServices sets up the service locator and service manager and, when the local ASR
 * setting is on, preloads its model on a background task. Unhandled exceptions from the AppDomain
 * and from the dispatcher both go to LogException, and OnExit cleans up services, unloads the
 * model and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Core.LocalASR;
using selnetor.Models.ConfigModels;
using selnetor.Utils.Logger;
using Selnetor.WPF.Services;

namespace Selnetor.WPF
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Non-null only while this process owns the single-instance mutex; it is held from startup
        /// until OnExit releases it.
        /// </summary>
        private static Mutex? _mutex;

        /// <summary>
        /// The global exception handlers are attached only after InitializeServices, so failures
        /// during initialization are handled by that method's own catch and not by LogException.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // 设置日志级别 - 确保调试日志能显示
            Logger.MinimumLevel = Logger.LogLevel.Debug;

            // 单实例检查
            if (!CheckSingleInstance())
            {
                MessageBox.Show("Selnetor 程序已经在运行中，请勿重复启动。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // 初始化服务
            InitializeServices();

            // 设置全局异常处理
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private bool CheckSingleInstance()
        {
            // Without a "Global\" prefix the name lives in the session namespace, so only
            // instances in the same logon session are detected.
            const string mutexName = "SelnetorApplication_SingleInstance_Mutex";
            // With initiallyOwned true, ownership is granted only when this call creates the
            // mutex; createdNew reports which case happened.
            _mutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                // 未获得所有权的互斥锁不能释放
                _mutex.Dispose();
                _mutex = null;
            }
            return createdNew;
        }

        private void InitializeServices()
        {
            // Any exception from the locator, the service manager or the config read shows an
            // error box and shuts the application down.
            try
            {
                // 初始化服务定位器
                ServiceLocator.Initialize();
                
                // 初始化ServiceManager
                ServiceManager.Shared.Initialize();

                // 记录应用启动
                var logger = LoggerFactory.GetLogger("WPF");
                logger.LogInfo("WPF Application started");

                // 如果本地ASR已启用，预加载模型（后台线程，不阻塞启动）
                if (ConfigManager.Shared.GetValue("/selnetor/local_asr/enabled", false))
                {
                    logger.LogInfo("[App] 本地ASR已启用，开始预加载模型");
                    // The task is discarded, so exceptions in the preload never reach the outer
                    // catch; the inner catch logs them instead.
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            LocalASRService.Shared.PreloadModel();
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"[App] 预加载本地ASR模型失败: {ex.Message}");
                        }
                    });
                }
                else
                {
                    logger.LogInfo("[App] 本地ASR未启用，跳过模型预加载");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"应用程序初始化失败：{ex.Message}", "启动错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }


        /// <summary>
        /// Logs the exception and shows a message box; this event cannot cancel process
        /// termination.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            LogException(exception);
            
            // 不要强制关闭，让异常右样记录
        }

        /// <summary>
        /// Setting Handled keeps the dispatcher loop running after a UI-thread exception, so the
        /// application continues after the message box.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception);
            
            // 显示用户友好的错误消息
            // 标记为已处理，防止应用程序崩溃
            e.Handled = true;
        }

        /// <summary>
        /// A null exception still logs and shows a box, with empty message and type fields. Inner
        /// exception details are added only when the message mentions StaticResource or the type
        /// name contains Xaml or Markup.
        /// </summary>
        private void LogException(Exception? exception)
        {
            var logger = LoggerFactory.GetLogger("WPF");
            logger.LogError($"Unhandled exception: {exception?.Message}");
            logger.LogError($"Exception type: {exception?.GetType()?.Name}");
            logger.LogError($"Stack trace: {exception?.StackTrace}");
            
            // 将XAML错误单独记录
            if (exception?.Message?.Contains("StaticResource") == true || 
                exception?.GetType()?.Name?.Contains("Xaml") == true ||
                exception?.GetType()?.Name?.Contains("Markup") == true)
            {
                logger.LogError($"检测到XAML/StaticResource相关错误");
                if (exception.InnerException != null)
                {
                    logger.LogError($"内部异常: {exception.InnerException.Message}");
                    logger.LogError($"内部异常类型: {exception.InnerException.GetType()?.Name}");
                }
            }
            
            // 显示用户友好的错误信息
            string errorMessage = $"发生未处理的异常：{exception?.Message}";
            if (exception?.Message?.Contains("StaticResource") == true)
            {
                errorMessage = $"界面资源加载失败：{exception?.Message}\n\n这可能是由于主题资源配置问题导致的。";
            }
            
            MessageBox.Show(errorMessage, "应用程序错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The unload call is wrapped in try so that a failure there does not skip releasing the
        /// mutex. ReleaseMutex must run on the owning thread, and both OnStartup and OnExit run on
        /// the UI thread.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 清理服务
            ServiceLocator.Cleanup();
            
            // 释放系统托盘服务资源
            WpfSystemTrayService.Instance?.Dispose();

            // 卸载本地ASR模型释放内存
            try { LocalASRService.Shared.UnloadModel(); }
            catch (Exception ex) { LoggerFactory.GetLogger("WPF").LogError($"[App] 卸载本地ASR模型失败: {ex.Message}"); }

            // 释放互斥锁
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
            
            base.OnExit(e);
        }

    }
}
