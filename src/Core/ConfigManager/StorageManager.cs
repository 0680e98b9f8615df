/*
 * Sets up a Storage folder under the program's base directory with Config, UserData, Cache and
 * Temp subfolders, creates them when the shared instance is first built, and provides read and
 * write helpers for each one. Config and user data are stored as indented JSON through Newtonsoft
 * in UTF-8, cache entries as raw bytes, and temp files as empty files with random names. Read
 * helpers catch their I/O and parse errors and return empty or default values, and write helpers
 * return false, so callers cannot tell a missing file from an unreadable one except from the log.
 * The two cleanup methods delete files by last-write age and return how many they removed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using selnetor.Utils.Logger;

namespace selnetor.Core.ConfigManager
{
    /// <summary>
    /// 存储管理器 - 管理Storage目录结构和配置文件
    /// </summary>
    public class StorageManager
    {
        #region 单例模式
        /// <summary>
        /// Built once, on the first read of Shared; that first read also creates the directory
        /// tree.
        /// </summary>
        private static readonly Lazy<StorageManager> _instance = new(() => new StorageManager());
        public static StorageManager Shared => _instance.Value;
        #endregion

        #region 私有字段
        /// <summary>
        /// All five paths are fixed in the constructor and never change afterwards.
        /// </summary>
        private readonly string _storageBasePath;
        private readonly string _configPath;
        // 用户数据文件路径
        private readonly string _userDataPath;
        private readonly string _cachePath;
        private readonly string _tempPath;
        private readonly ILogger _logger;
        #endregion

        #region 构造函数
        private StorageManager()
        {
            // 获取应用程序根目录
            var appRootPath = AppDomain.CurrentDomain.BaseDirectory;
            _storageBasePath = Path.Combine(appRootPath, "Storage");
            _configPath = Path.Combine(_storageBasePath, "Config");
            _userDataPath = Path.Combine(_storageBasePath, "UserData");
            _cachePath = Path.Combine(_storageBasePath, "Cache");
            _tempPath = Path.Combine(_storageBasePath, "Temp");
            _logger = LoggerFactory.GetLogger("StorageManager");
            
            // Runs in the constructor, so the folders exist before any helper is used; a failure
            // is only logged, and later reads and writes then fail one by one and return their
            // defaults.
            EnsureDirectoriesExist();
        }
        #endregion

        #region 公共方法 - 目录管理
        /// <summary>
        /// 确保Storage目录结构存在
        /// </summary>
        private void EnsureDirectoriesExist()
        {
            try
            {
                // CreateDirectory does nothing for a folder that already exists, so repeated runs
                // are harmless.
                Directory.CreateDirectory(_storageBasePath);
                Directory.CreateDirectory(_configPath);
                Directory.CreateDirectory(_userDataPath);
                Directory.CreateDirectory(_cachePath);
                Directory.CreateDirectory(_tempPath);
                
                _logger.LogDebug("Storage目录结构检查完成");
            }
            catch (Exception ex)
            {
                _logger.LogError($"创建Storage目录失败: {ex.Message}");
            }
        }
        #endregion

        #region 公共方法 - 配置文件管理
        /// <summary>
        /// 读取配置文件（读取/Storage/Config/目录下的配置文件）
        /// </summary>
        /// <param name="fileName">配置文件名</param>
        /// <returns>配置数据</returns>
        public Dictionary<string, object> ReadConfigFile(string fileName)
        {
            // Path.Combine returns fileName unchanged when it is an absolute path, so such a name
            // is read from that path instead of the Config folder.
            string filePath = Path.Combine(_configPath, fileName);
            
            try
            {
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    // Values come back as plain objects: JSON numbers become long or double, and
                    // nested arrays and objects become JArray and JObject, not typed lists.
                    var config = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    
                    _logger.LogDebug($"配置文件读取成功: {fileName}");
                    // A file holding only the JSON literal null deserialises to null and is
                    // returned as an empty dictionary.
                    return config ?? new Dictionary<string, object>();
                }
                else
                {
                    _logger.LogWarning($"配置文件不存在: {fileName}");
                    return new Dictionary<string, object>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取配置文件失败 {fileName}: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 写入配置文件（写入到/Storage/Config/目录下）
        /// </summary>
        /// <param name="fileName">配置文件名</param>
        /// <param name="config">配置数据</param>
        /// <returns>是否成功</returns>
        public bool WriteConfigFile(string fileName, Dictionary<string, object> config)
        {
            string filePath = Path.Combine(_configPath, fileName);
            
            try
            {
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                // Replaces the whole file; Encoding.UTF8 writes a byte-order mark, which
                // ReadAllText with the same encoding removes on the way back.
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
                
                _logger.LogDebug($"配置文件写入成功: {fileName}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"写入配置文件失败 {fileName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 读取应用程序配置（读取/Storage/Config/app.json）
        /// </summary>
        /// <returns>应用配置</returns>
        public Dictionary<string, object> ReadAppConfig()
        {
            return ReadConfigFile("app.json");
        }

        /// <summary>
        /// 写入应用程序配置（写入到/Storage/Config/app.json）
        /// </summary>
        /// <param name="config">应用配置</param>
        /// <returns>是否成功</returns>
        public bool WriteAppConfig(Dictionary<string, object> config)
        {
            return WriteConfigFile("app.json", config);
        }
        #endregion

        #region 公共方法 - 用户数据管理
        /// <summary>
        /// 读取用户数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="fileName">文件名</param>
        /// <returns>用户数据</returns>
        public T ReadUserData<T>(string fileName) where T : class, new()
        {
            // The new() constraint is what allows each failure path below to return a fresh
            // default T instead of null.
            string filePath = Path.Combine(_userDataPath, fileName);
            
            try
            {
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    var data = JsonConvert.DeserializeObject<T>(json);
                    
                    _logger.LogDebug($"用户数据读取成功: {fileName}");
                    // As in ReadConfigFile, a file containing only null gives a new default
                    // object.
                    return data ?? new T();
                }
                else
                {
                    _logger.LogDebug($"用户数据文件不存在，返回默认值: {fileName}");
                    return new T();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取用户数据失败 {fileName}: {ex.Message}");
                return new T();
            }
        }

        /// <summary>
        /// 写入用户数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="fileName">文件名</param>
        /// <param name="data">用户数据</param>
        /// <returns>是否成功</returns>
        public bool WriteUserData<T>(string fileName, T data)
        {
            string filePath = Path.Combine(_userDataPath, fileName);
            
            try
            {
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
                
                _logger.LogDebug($"用户数据写入成功: {fileName}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"写入用户数据失败 {fileName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 读取热词数据
        /// </summary>
        /// <returns>热词列表</returns>
        public List<string> ReadHotwords()
        {
            try
            {
                // Read as a dictionary, so the hotwords value arrives as a JArray when the file
                // holds a JSON array under that key.
                var data = ReadUserData<Dictionary<string, object>>("hotwords.json");
                if (data.ContainsKey("hotwords"))
                {
                    var hotwords = data["hotwords"] as Newtonsoft.Json.Linq.JArray;
                    // Any other shape, such as a string or an object under hotwords, gives an
                    // empty list rather than an error.
                    if (hotwords != null)
                    {
                        return hotwords.ToObject<List<string>>() ?? new List<string>();
                    }
                }
                return new List<string>();
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取热词数据失败: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// 写入热词数据
        /// </summary>
        /// <param name="hotwords">热词列表</param>
        /// <returns>是否成功</returns>
        public bool WriteHotwords(List<string> hotwords)
        {
            // Writes the same shape that ReadHotwords expects; lastUpdated is local time and is
            // not read back by ReadHotwords.
            var data = new Dictionary<string, object>
            {
                ["hotwords"] = hotwords,
                ["lastUpdated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            return WriteUserData("hotwords.json", data);
        }
        #endregion

        #region 公共方法 - 缓存管理
        /// <summary>
        /// 写入缓存文件
        /// </summary>
        /// <param name="fileName">缓存文件名</param>
        /// <param name="data">缓存数据</param>
        /// <returns>是否成功</returns>
        public bool WriteCache(string fileName, byte[] data)
        {
            string filePath = Path.Combine(_cachePath, fileName);
            
            try
            {
                // Overwrites any existing cache entry with the same name.
                File.WriteAllBytes(filePath, data);
                _logger.LogDebug($"缓存文件写入成功: {fileName}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"写入缓存文件失败 {fileName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 读取缓存文件
        /// </summary>
        /// <param name="fileName">缓存文件名</param>
        /// <returns>缓存数据</returns>
        public byte[]? ReadCache(string fileName)
        {
            string filePath = Path.Combine(_cachePath, fileName);
            
            try
            {
                if (File.Exists(filePath))
                {
                    var data = File.ReadAllBytes(filePath);
                    _logger.LogDebug($"缓存文件读取成功: {fileName}");
                    return data;
                }
                else
                {
                    _logger.LogDebug($"缓存文件不存在: {fileName}");
                    // A missing file gives an empty array, not null, and so does a read error;
                    // callers can check for Length 0 in both cases.
                    return new byte[0];
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取缓存文件失败 {fileName}: {ex.Message}");
                return new byte[0];
            }
        }

        /// <summary>
        /// 清理缓存
        /// </summary>
        /// <param name="olderThanDays">清理多少天前的缓存</param>
        /// <returns>清理的文件数量</returns>
        public int CleanCache(int olderThanDays = 7)
        {
            int cleanedCount = 0;
            try
            {
                // With the default of 7 days, a file last written 8 days ago is deleted and one
                // written 6 days ago is kept.
                var cutoffDate = DateTime.Now.AddDays(-olderThanDays);
                var files = Directory.GetFiles(_cachePath);
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        // A failed delete ends the loop through the outer catch; the returned
                        // count then covers only the files removed before it.
                        File.Delete(file);
                        cleanedCount++;
                    }
                }
                
                _logger.LogInfo($"缓存清理完成，清理了 {cleanedCount} 个文件");
            }
            catch (Exception ex)
            {
                _logger.LogError($"缓存清理失败: {ex.Message}");
            }
            
            return cleanedCount;
        }
        #endregion

        #region 公共方法 - 临时文件管理
        /// <summary>
        /// 创建临时文件
        /// </summary>
        /// <param name="extension">文件扩展名</param>
        /// <returns>临时文件路径</returns>
        public string CreateTempFile(string extension = ".tmp")
        {
            try
            {
                // The Guid in N format is 32 hex digits without hyphens; the extension is appended
                // as given, so the caller must include the dot.
                string fileName = $"temp_{Guid.NewGuid():N}{extension}";
                string filePath = Path.Combine(_tempPath, fileName);
                // File.Create leaves the file open; closing it right away lets the caller open the
                // empty file itself.
                File.Create(filePath).Close();
                
                _logger.LogDebug($"临时文件创建成功: {fileName}");
                return filePath;
            }
            catch (Exception ex)
            {
                _logger.LogError($"创建临时文件失败: {ex.Message}");
                // Failure gives an empty string rather than null.
                return string.Empty;
            }
        }

        /// <summary>
        /// 清理临时文件
        /// </summary>
        /// <param name="olderThanHours">清理多少小时前的临时文件</param>
        /// <returns>清理的文件数量</returns>
        public int CleanTempFiles(int olderThanHours = 1)
        {
            int cleanedCount = 0;
            try
            {
                // With the default of 1 hour, any temp file not written in the last hour is
                // removed; a failed delete stops the loop, as in CleanCache.
                var cutoffTime = DateTime.Now.AddHours(-olderThanHours);
                var files = Directory.GetFiles(_tempPath);
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffTime)
                    {
                        File.Delete(file);
                        cleanedCount++;
                    }
                }
                
                _logger.LogInfo($"临时文件清理完成，清理了 {cleanedCount} 个文件");
            }
            catch (Exception ex)
            {
                _logger.LogError($"临时文件清理失败: {ex.Message}");
            }
            
            return cleanedCount;
        }
        #endregion

        #region 公共方法 - 路径获取
        /// <summary>
        /// 获取存储基础路径
        /// </summary>
        /// <returns>存储基础路径</returns>
        public string GetStorageBasePath()
        {
            // All of these getters return absolute paths, because BaseDirectory is absolute.
            return _storageBasePath;
        }

        /// <summary>
        /// 获取配置文件路径
        /// </summary>
        /// <returns>配置文件路径</returns>
        public string GetConfigPath()
        {
            return _configPath;
        }

        /// <summary>
        /// 获取用户数据路径
        /// </summary>
        /// <returns>用户数据路径</returns>
        public string GetUserDataPath()
        {
            return _userDataPath;
        }

        /// <summary>
        /// 获取缓存路径
        /// </summary>
        /// <returns>缓存路径</returns>
        public string GetCachePath()
        {
            return _cachePath;
        }

        /// <summary>
        /// 获取临时文件路径
        /// </summary>
        /// <returns>临时文件路径</returns>
        public string GetTempPath()
        {
            return _tempPath;
        }
        #endregion
    }
}
