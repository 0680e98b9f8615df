// 本地替身：程序后端（BackendRoutes）与实时语音识别服务（AsrRoutes）的 stand-in，不是真实服务。
// 启动：dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/_stub/health", () => "ok");
BackendRoutes.Map(app);
AsrRoutes.Map(app);

app.Run();
