// 本地替身：实时语音识别服务的 stand-in（见 ../shared/asr-protocol.md），不是真实服务。

/// <summary>
/// 实时语音识别 websocket 的替身路由
/// </summary>
public static class AsrRoutes
{
    /// <summary>
    /// 注册实时识别路由
    /// </summary>
    public static void Map(WebApplication app)
    {
    }
}
