// 本地替身：程序后端的 stand-in（见 ../shared/backend-api.md），不是真实服务。
// 短信验证码随机生成并打印到控制台；识别、校对、改写的结果只由请求内容算出。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// 后端接口的替身路由
/// </summary>
public static class BackendRoutes
{
    private sealed class Account
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Phone = "";
        public string CreatedAt = Now();
        public bool Vip2;
        public readonly List<(string Text, int Weight)> Hotwords = new();
        public readonly List<Group> Groups = new();
    }

    private sealed class Group
    {
        public string Id = "", Name = "", Prompt = "", OsType = "";
        public object Apps = Array.Empty<object>();
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Account> Accounts = new();
    private static readonly Dictionary<string, string> SmsCodes = new();
    private static readonly Dictionary<string, Account> Tokens = new();
    private static int _nextGroupId;

    private static string Now(int days = 0) => DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
    private static IResult Ok(object? data) => Results.Json(new { code = 0, msg = "success", data });
    private static IResult Fail(int code, string msg, object? data = null) => Results.Json(new { code, msg, data });

    private static Account AccountFor(string phone)
    {
        lock (Gate)
        {
            if (!Accounts.TryGetValue(phone, out var account))
                Accounts[phone] = account = new Account { Phone = phone };
            return account;
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static async Task<JsonElement> Body(HttpContext ctx)
    {
        try { return await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch (Exception) { return default; }
    }

    private static object UserJson(Account a) => new
    {
        id = a.Id, first_name = "", last_name = "", nick = "用户" + a.Phone[Math.Max(0, a.Phone.Length - 4)..], bio = "", avatar = "",
        phone = a.Phone, email = "", created_at = a.CreatedAt, last_login = Now(), urls = Array.Empty<string>(), generate_words_total = 0,
        invite = new { code = a.Id[..6], total_invites = 0 },
        vip2 = a.Vip2 ? new { startTime = a.CreatedAt, endTime = Now(30), status = "active" } : null
    };

    private static object GroupJson(Group g) => new { id = g.Id, name = g.Name, prompt = g.Prompt, is_preset = false, apps = g.Apps };

    private static object AppsOf(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("apps", out var apps) && apps.ValueKind == JsonValueKind.Array ? apps.Clone() : Array.Empty<object>();

    /// <summary>
    /// 需要 Bearer 令牌的路由；令牌无效时回非零 code，data 为该接口的空值（bool 接口为 false）
    /// </summary>
    private static void MapAuthed(WebApplication app, string method, string pattern, object? empty, Func<HttpContext, Account, Task<IResult>> handler) =>
        app.MapMethods(pattern, new[] { method }, async (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            Account? account = null;
            if (header.StartsWith("Bearer ", StringComparison.Ordinal))
                lock (Gate) Tokens.TryGetValue(header[7..].Trim(), out account);
            return account == null ? Fail(401, "未登录或登录已失效", empty) : await handler(ctx, account);
        });

    private static string? DecodeBase64(string? text)
    {
        try { return text == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// WAV 时长（秒）；不是 WAV 时为 0
    /// </summary>
    private static double WavSeconds(byte[] b)
    {
        if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF") return 0;
        int byteRate = BitConverter.ToInt32(b, 28);
        for (int p = 12; p + 8 <= b.Length && byteRate > 0; p += 8 + BitConverter.ToInt32(b, p + 4))
            if (Encoding.ASCII.GetString(b, p, 4) == "data")
                return Math.Min(BitConverter.ToInt32(b, p + 4), b.Length - p - 8) / (double)byteRate;
        return 0;
    }

    /// <summary>
    /// 读取识别请求的表单；返回音频描述（时长或字节数）与表单，缺少文件时返回 null
    /// </summary>
    private static async Task<(string Audio, IFormCollection Form)?> ReadAudio(HttpContext ctx)
    {
        if (!ctx.Request.HasFormContentType) return null;
        var form = await ctx.Request.ReadFormAsync();
        var file = form.Files["file"];
        if (file == null || file.Length == 0) return null;
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var seconds = WavSeconds(ms.ToArray());
        return (seconds > 0 ? $"{seconds:0.##} 秒" : $"{ms.Length} 字节", form);
    }

    /// <summary>
    /// 注册后端路由
    /// </summary>
    public static void Map(WebApplication app)
    {
        // 登录：验证码随机生成，写到控制台
        app.MapPost("/auth/sms/code", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            var phone = Str(body, "Phone") ?? Str(body, "phone");
            if (string.IsNullOrWhiteSpace(phone)) return Fail(400, "手机号不能为空", false);
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            lock (Gate) SmsCodes[phone] = code;
            Console.WriteLine($"[短信替身] {phone} 的验证码: {code}");
            return Ok(true);
        });

        app.MapPost("/auth/login/sms", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            var phone = Str(body, "phone") ?? "";
            var code = Str(body, "code");
            lock (Gate)
            {
                if (code == null || !SmsCodes.TryGetValue(phone, out var expected) || expected != code)
                    return Fail(1001, "验证码错误或已过期");
                SmsCodes.Remove(phone);
            }
            var account = AccountFor(phone);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            lock (Gate) Tokens[token] = account;
            return Ok(new { token, phone, userId = account.Id, success = true, message = "登录成功", code = 0, data = UserJson(account) });
        });

        MapAuthed(app, "GET", "/auth/mev2", null, (ctx, a) => Task.FromResult(Ok(UserJson(a))));

        // 识别与 AI 助手：结果由音频时长、选中的文字算出
        MapAuthed(app, "POST", "/qasr/recognize", null, async (ctx, a) =>
        {
            if (await ReadAudio(ctx) is not { } r) return Fail(400, "缺少音频文件");
            return Ok(new { id = Guid.NewGuid().ToString("N"), text = $"[替身识别] 收到 {r.Audio}的语音", over_over = r.Form["over_over"] == "true" });
        });

        MapAuthed(app, "POST", "/qasr/recognize_assistant", null, async (ctx, a) =>
        {
            if (await ReadAudio(ctx) is not { } r) return Fail(400, "缺少音频文件");
            var source = r.Form["source_text"].ToString();
            var text = source.Length > 0 ? $"[替身助手] 按 {r.Audio}的语音指令处理：{source}" : $"[替身助手] 按 {r.Audio}的语音指令生成的文字";
            return Ok(new { id = Guid.NewGuid().ToString("N"), text, over_over = r.Form["over_over"] == "true" });
        });

        MapAuthed(app, "POST", "/qasr/recognize/update", false, async (ctx, a) =>
            string.IsNullOrEmpty(Str(await Body(ctx), "id")) ? Fail(400, "缺少识别记录ID", false) : Ok(true));

        // 校对与改写：返回 Base64 解码后的文字
        MapAuthed(app, "POST", "/qasr/adjust", null, async (ctx, a) =>
            DecodeBase64(Str(await Body(ctx), "text")) is { } text
                ? Ok(new { adjusted_text = text, confidence = 1.0, suggestions = Array.Empty<string>() })
                : Fail(400, "text 不是有效的 Base64"));

        MapAuthed(app, "POST", "/qasr/rewrite", null, async (ctx, a) =>
            DecodeBase64(Str(await Body(ctx), "base64_text")) is { } text
                ? Ok(new { id = Guid.NewGuid().ToString("N"), text, message = "ok" })
                : Fail(400, "base64_text 不是有效的 Base64"));

        // 热词：按用户保存在内存中
        MapAuthed(app, "GET", "/qasr/hotwordlist", null, (ctx, a) =>
        {
            lock (Gate) return Task.FromResult(Ok(a.Hotwords.Select(h => new { text = h.Text, weight = h.Weight }).ToList()));
        });

        MapAuthed(app, "POST", "/qasr/hotword", false, async (ctx, a) =>
        {
            var body = await Body(ctx);
            var text = Str(body, "text");
            if (string.IsNullOrWhiteSpace(text)) return Fail(400, "热词不能为空", false);
            var weight = body.TryGetProperty("weight", out var w) && w.TryGetInt32(out var n) ? n : 10;
            lock (Gate)
            {
                a.Hotwords.RemoveAll(h => h.Text == text);
                a.Hotwords.Add((text, weight));
            }
            return Ok(true);
        });

        MapAuthed(app, "DELETE", "/qasr/hotword", false, async (ctx, a) =>
        {
            var text = Str(await Body(ctx), "text");
            lock (Gate) return a.Hotwords.RemoveAll(h => h.Text == text) > 0 ? Ok(true) : Fail(404, "热词不存在", false);
        });

        // 纠错分组：GET 的路径段是系统类型，PUT/DELETE 的是分组 ID
        MapAuthed(app, "GET", "/textcorrection/groups/{segment}", null, (ctx, a) =>
        {
            var os = ctx.Request.RouteValues["segment"]?.ToString();
            lock (Gate)
                return Task.FromResult(Ok(a.Groups.Where(g => string.Equals(g.OsType, os, StringComparison.OrdinalIgnoreCase)).Select(GroupJson).ToList()));
        });

        MapAuthed(app, "POST", "/textcorrection/groups", false, async (ctx, a) =>
        {
            var body = await Body(ctx);
            var name = Str(body, "name");
            if (string.IsNullOrWhiteSpace(name)) return Fail(400, "分组名称不能为空", false);
            lock (Gate)
                a.Groups.Add(new Group { Id = (++_nextGroupId).ToString(), Name = name, Prompt = Str(body, "prompt") ?? "", OsType = Str(body, "os_type") ?? "windows", Apps = AppsOf(body) });
            return Ok(true);
        });

        MapAuthed(app, "PUT", "/textcorrection/groups/{segment}", false, async (ctx, a) =>
        {
            var body = await Body(ctx);
            var id = ctx.Request.RouteValues["segment"]?.ToString();
            lock (Gate)
            {
                var group = a.Groups.FirstOrDefault(g => g.Id == id);
                if (group == null) return Fail(404, "分组不存在", false);
                group.Name = Str(body, "name") ?? group.Name;
                group.Prompt = Str(body, "prompt") ?? group.Prompt;
                group.Apps = AppsOf(body);
            }
            return Ok(true);
        });

        MapAuthed(app, "DELETE", "/textcorrection/groups/{segment}", false, (ctx, a) =>
        {
            var id = ctx.Request.RouteValues["segment"]?.ToString();
            lock (Gate)
                return Task.FromResult(a.Groups.RemoveAll(g => g.Id == id) > 0 ? Ok(true) : Fail(404, "分组不存在", false));
        });

        // 仅供测试：读取最近一次验证码（相当于短信收件箱），把用户设为会员
        app.MapGet("/_stub/sms/{phone}", (string phone) =>
        {
            lock (Gate) return SmsCodes.TryGetValue(phone, out var code) ? Results.Text(code) : Results.NotFound();
        });

        app.MapPost("/_stub/vip2/{phone}", (string phone) =>
        {
            AccountFor(phone).Vip2 = true;
            return Results.Ok();
        });
    }
}
