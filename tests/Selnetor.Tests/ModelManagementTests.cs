/*
 * Covers the model catalogue and its view model. AvailableModelsManager reads the sensevoice entry
 * and resolves its install directory from LOCAL_MODEL_PATH, using a Models folder beside the app
 * when the setting is empty. It reports the model downloaded once every required file is present,
 * and not while one is missing. The second test serves files from a local HttpListener, points
 * each catalogue URL at it, and drives ModelManagementViewModel through a failed download, a good
 * one, selecting the model and deleting it.
 */
using System.Net;
using System.Net.Sockets;
using selnetor.Core.LocalASR.Management;
using Selnetor.WPF.ViewModels;
using Xunit;
using ConfigManager = selnetor.Core.ConfigManager.ConfigManager;
using Keys = selnetor.Core.ConfigManager.ConfigManager.SettingsKeys.LocalASR;
using SettingsService = selnetor.Core.ConfigManager.SettingsService;

namespace Selnetor.Tests
{
    public class ModelManagementTests
    {
        /// <summary>
        /// The required file names of the sensevoice entry, in catalogue order; both tests create
        /// or serve exactly these files.
        /// </summary>
        private static readonly string[] SenseVoiceFiles = { "model.onnx", "tokens.json", "am.mvn" };

        [Fact]
        public void ModelsJsonIsReadAndAModelIsInstalledOnlyWithEveryRequiredFileUnderTheModelPath()
        {
            var model = AvailableModelsManager.Shared.GetModelById("sensevoice");
            Assert.NotNull(model);
            Assert.Equal(SenseVoiceFiles, model.Files.Where(f => f.Required).Select(f => f.Name));
            // Every catalogue URL must be https; the second test replaces them temporarily and
            // puts them back.
            Assert.All(model.Files, f => Assert.StartsWith("https://", f.Url));

            using (LocalAsrTestData.Setting(Keys.LOCAL_MODEL_PATH, ""))
            {
                Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Models", "sensevoice"),
                    AvailableModelsManager.Shared.GetModelInstallPath("sensevoice"));
            }

            string root = Path.Combine(Path.GetTempPath(), "selnetor-models-" + Guid.NewGuid().ToString("N"));
            using var modelPath = LocalAsrTestData.Setting(Keys.LOCAL_MODEL_PATH, root);
            try
            {
                string directory = AvailableModelsManager.Shared.GetModelInstallPath("sensevoice");
                Assert.Equal(Path.Combine(root, "sensevoice"), directory);
                Directory.CreateDirectory(directory);
                // SkipLast(1) leaves out am.mvn, so one required file is missing and the model
                // must not count as downloaded.
                foreach (var name in SenseVoiceFiles.SkipLast(1))
                    File.WriteAllText(Path.Combine(directory, name), "x");
                Assert.False(AvailableModelsManager.Shared.IsModelDownloaded("sensevoice"));

                File.WriteAllText(Path.Combine(directory, "am.mvn"), "x");
                Assert.True(AvailableModelsManager.Shared.IsModelDownloaded("sensevoice"));
                Assert.Equal(Path.Combine(directory, "am.mvn"), ModelPathManager.Shared.GetModelFilePath("sensevoice", "am.mvn"));
                // An id the catalogue does not contain reports false.
                Assert.False(AvailableModelsManager.Shared.IsModelDownloaded("not-in-models-json"));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task ViewModelDownloadsFromTheFileUrlsThenChoosesAndDeletesTheModel()
        {
            var files = AvailableModelsManager.Shared.GetModelById("sensevoice")!.Files;
            var originalUrls = files.Select(f => f.Url).ToList();
            int port;
            // Port 0 makes the OS pick a free loopback port, which is read here and then released
            // so HttpListener can bind it.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Background server loop: known file names get "content of <name>" with an explicit
            // length, and anything else gets a 404. The loop ends when GetContextAsync throws
            // after the listener stops.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    string name = context.Request.Url!.AbsolutePath.Trim('/');
                    if (SenseVoiceFiles.Contains(name))
                    {
                        byte[] body = System.Text.Encoding.UTF8.GetBytes("content of " + name);
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });

            string root = Path.Combine(Path.GetTempPath(), "selnetor-models-" + Guid.NewGuid().ToString("N"));
            using var modelPath = LocalAsrTestData.Setting(Keys.LOCAL_MODEL_PATH, root);
            using var modelId = LocalAsrTestData.Setting(Keys.LOCAL_MODEL_ID, "another-model");
            // Both the config key and SettingsService's current settings start at another model,
            // so choosing sensevoice later has to change both.
            SettingsService.Shared.CurrentSettings.LocalModelId = "another-model";
            try
            {
                foreach (var file in files)
                    file.Url = $"http://127.0.0.1:{port}/{(file.Name == "am.mvn" ? "missing" : file.Name)}";
                var vm = new ModelManagementViewModel();
                var item = vm.Models.Single(m => m.Model.Id == "sensevoice");
                Assert.False(item.IsDownloaded);
                Assert.False(vm.UseModelCommand.CanExecute(item));

                await vm.DownloadCommand.ExecuteAsync(item);
                // One failed file leaves an error message, no downloaded flag, and no download
                // still marked in progress.
                Assert.NotEmpty(vm.ErrorMessage);
                Assert.False(item.IsDownloaded);
                Assert.False(item.IsDownloading);

                // With every URL answerable, the retry must clear the error and write each file's
                // served content.
                files.Single(f => f.Name == "am.mvn").Url = $"http://127.0.0.1:{port}/am.mvn";
                await vm.DownloadCommand.ExecuteAsync(item);
                Assert.Empty(vm.ErrorMessage);
                Assert.True(item.IsDownloaded);
                // Progress reaches 100 once all files have arrived, compared to three decimal
                // places.
                Assert.Equal(100, item.DownloadProgress, 3);
                string directory = Path.Combine(root, "sensevoice");
                foreach (var name in SenseVoiceFiles)
                    Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(directory, name)));

                // Use only becomes possible after the download.
                Assert.True(vm.UseModelCommand.CanExecute(item));
                vm.UseModelCommand.Execute(item);
                Assert.Equal("sensevoice", ConfigManager.Shared.GetString(Keys.LOCAL_MODEL_ID));
                Assert.Equal("sensevoice", SettingsService.Shared.CurrentSettings.LocalModelId);
                Assert.True(item.IsCurrent);

                // Deleting removes the whole model directory and clears the downloaded flag.
                vm.DeleteCommand.Execute(item);
                Assert.False(Directory.Exists(directory));
                Assert.False(item.IsDownloaded);
            }
            finally
            {
                // The catalogue objects are shared with other tests, so the original URLs are
                // restored by index.
                for (int i = 0; i < files.Count; i++)
                    files[i].Url = originalUrls[i];
                listener.Stop();
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
