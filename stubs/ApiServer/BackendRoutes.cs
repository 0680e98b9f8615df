// 本地替身：程序后端的 stand-in（见 ../shared/backend-api.md），不是真实服务。

/// <summary>
/// 后端接口的替身路由
/// </summary>
public static class BackendRoutes
{
    /// <summary>
    /// 注册后端路由
    /// </summary>
    public static void Map(WebApplication app)
    {
    }
}
