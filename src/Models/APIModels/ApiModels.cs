using Newtonsoft.Json;

namespace selnetor.Models.APIModels;

/// <summary>
/// 发送验证码请求模型
/// </summary>
public class SendVerificationCodeRequest
{
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public string PhoneNumber { get; set; }

    /// <summary>
    /// This is the only constructor. Newtonsoft.Json uses it when deserializing, matching the
    /// parameter name to the "phone" key case-insensitively.
    /// </summary>
    public SendVerificationCodeRequest(string phoneNumber)
    {
        PhoneNumber = phoneNumber;
    }
}

/// <summary>
/// 验证码登录请求模型
/// </summary>
public class VerifyCodeLoginRequest
{
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public string PhoneNumber { get; set; }

    /// <summary>
    /// 验证码
    /// </summary>
    [JsonProperty("code")]
    public string  VerificationCode { get; set; }
    
    /// <summary>
    /// 邀请码
    /// </summary>
    [JsonProperty("invite_code")]
    public string? InviteCode { get; set; }

    /// <summary>
    /// inviteCode may be null. With default Newtonsoft settings it is still sent as "invite_code":
    /// null rather than left out.
    /// </summary>
    public VerifyCodeLoginRequest(string phoneNumber, string verificationCode, string inviteCode = null)
    {
        PhoneNumber = phoneNumber;
        VerificationCode = verificationCode;
        InviteCode = inviteCode;
    }
}


/// <summary>
/// 登录响应模型，匹配服务器返回的格式
/// </summary>
public class LoginResponse
{
    /// <summary>
    /// 认证令牌
    /// </summary>
    [JsonProperty("token")]
    public  string? Token { get; set; }
    
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public  string? Phone { get; set; }
    
    /// <summary>
    /// 用户ID
    /// </summary>
    [JsonProperty("userId")]
    public  string? UserId { get; set; }
    
    /// <summary>
    /// 操作是否成功
    /// </summary>
    [JsonProperty("success")]
    public bool Success { get; set; }
    
    /// <summary>
    /// 消息
    /// </summary>
    [JsonProperty("message")]
    public  string? Message { get; set; }
    
    /// <summary>
    /// 响应码
    /// </summary>
    [JsonProperty("code")]
    public int Code { get; set; }
    
    /// <summary>
    /// 响应数据，包含用户信息
    /// </summary>
    [JsonProperty("data")]
    public  User Data { get; set; }
    
    /// <summary>
    /// 错误信息（兼容性属性）
    /// </summary>
    public string? ErrorMessage => Message;
}

/// <summary>
/// 权益信息模型
/// </summary>
public class Benefits
{
    /// <summary>
    /// 权益ID
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }
    
    /// <summary>
    /// 权益名称
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }
    
    /// <summary>
    /// 使用限制
    /// </summary>
    [JsonProperty("usage_limit")]
    public ulong? UsageLimit { get; set; }
    
    /// <summary>
    /// 使用次数
    /// </summary>
    [JsonProperty("usage_count")]
    public ulong? UsageCount { get; set; }
}

/// <summary>
/// VIP信息模型
/// </summary>
public class VIP
{
    /// <summary>
    /// 邮箱
    /// </summary>
    [JsonProperty("email")]
    public string? Email { get; set; }
    
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public string? Phone { get; set; }
    
    /// <summary>
    /// 权益列表
    /// </summary>
    [JsonProperty("benefits")]
    public List<Benefits>? Benefits { get; set; }
}

/// <summary>
/// 邀请信息模型
/// </summary>
public class Invite
{
    /// <summary>
    /// 邀请码
    /// </summary>
    [JsonProperty("code")]
    public string?  Code { get; set; }
    
    /// <summary>
    /// 总邀请数
    /// </summary>
    [JsonProperty("total_invites")]
    public ulong? TotalInvites { get; set; }
}

/// <summary>
/// VIP2信息模型
/// </summary>
public class VIP2
{
    /// <summary>
    /// 开始时间
    /// </summary>
    [JsonProperty("startTime")]
    public string? StartTime { get; set; }
    
    /// <summary>
    /// 结束时间
    /// </summary>
    [JsonProperty("endTime")]
    public string?  EndTime { get; set; }
    
    /// <summary>
    /// 状态
    /// </summary>
    [JsonProperty("status")]
    public string? Status { get; set; }
    
    /// <summary>
    /// 是否有效
    /// </summary>
    public bool Active => Status?.ToLower() == "active" || 
                          (DateTime.TryParse(EndTime, out DateTime endTime) && endTime > DateTime.Now);
}

/// <summary>
/// 用户信息
/// </summary>
public class User
{
    /// <summary>
    /// 用户ID
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }
    
    /// <summary>
    /// 名字
    /// </summary>
    [JsonProperty("first_name")]
    public string? FirstName { get; set; }
    
    /// <summary>
    /// 姓氏
    /// </summary>
    [JsonProperty("last_name")]
    public string? LastName { get; set; }
    
    /// <summary>
    /// 昵称
    /// </summary>
    [JsonProperty("nick")]
    public string? Nickname { get; set; }

    /// <summary>
    /// Holds only an explicit override. It has no JsonProperty and is private, so it is never read
    /// from or written to JSON.
    /// </summary>
    private string? _username;

    /// <summary>
/// 用户名（优先使用Nickname，如果没有则使用Email，最后使用Phone）
/// </summary>
public string? Username 
{ 
    get => _username ?? Nickname ?? Email ?? Phone;
    // Assigning null clears the override and brings the fallback chain back.
    set => _username = value;
}

    /// <summary>
    /// Json.NET writes Username only when an override is set, so the fallback is not read back as one.
    /// </summary>
    public bool ShouldSerializeUsername() => _username != null;

    /// <summary>
    /// 个人简介
    /// </summary>
    [JsonProperty("bio")]
    public string? Bio { get; set; }
    
    /// <summary>
    /// 头像URL
    /// </summary>
    [JsonProperty("avatar")]
    public string?  Avatar { get; set; }
    
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public string? Phone { get; set; }
    
    /// <summary>
    /// 邮箱
    /// </summary>
    [JsonProperty("email")]
    public string? Email { get; set; }
    
    /// <summary>
    /// 创建时间
    /// </summary>
    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }
    
    /// <summary>
    /// VIP2信息
    /// </summary>
    [JsonProperty("vip2")]
    public VIP2? Vip2 { get; set; }
    
    /// <summary>
    /// 是否为VIP用户
    /// </summary>
    public bool IsVIP => Vip2?.Active ?? false;
    
    /// <summary>
    /// 最后登录时间
    /// </summary>
    [JsonProperty("last_login")]
    public string? LastLogin { get; set; }
    
    /// <summary>
    /// 关联URL列表
    /// </summary>
    [JsonProperty("urls")]
    public List<string>? Urls { get; set; }
    
    /// <summary>
    /// 生成词总数
    /// </summary>
    [JsonProperty("generate_words_total")]
    public ulong? GenerateWordsTotal { get; set; }
    
    /// <summary>
    /// 邀请信息
    /// </summary>
    [JsonProperty("invite")]
    public Invite? Invite { get; set; }
}

/// <summary>
/// 用户信息响应模型
/// </summary>
public class MeResponse
{
    /// <summary>
    /// 用户ID
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }
    
    /// <summary>
    /// 名字
    /// </summary>
    [JsonProperty("first_name")]
    public string FirstName { get; set; }
    
    /// <summary>
    /// 姓氏
    /// </summary>
    [JsonProperty("last_name")]
    public string LastName { get; set; }
    
    /// <summary>
    /// 昵称
    /// </summary>
    [JsonProperty("nick")]
    public string Nickname { get; set; }
    
    /// <summary>
    /// 个人简介
    /// </summary>
    [JsonProperty("bio")]
    public string Bio { get; set; }
    
    /// <summary>
    /// 头像URL
    /// </summary>
    [JsonProperty("avatar")]
    public string Avatar { get; set; }
    
    /// <summary>
    /// 手机号
    /// </summary>
    [JsonProperty("phone")]
    public string Phone { get; set; }
    
    /// <summary>
    /// 邮箱
    /// </summary>
    [JsonProperty("email")]
    public string Email { get; set; }
    
    /// <summary>
    /// 创建时间
    /// </summary>
    [JsonProperty("created_at")]
    public string CreatedAt { get; set; }
    
    /// <summary>
    /// VIP信息
    /// </summary>
    [JsonProperty("vip")]
    public VIP? Vip { get; set; }
    
    /// <summary>
    /// 最后登录时间
    /// </summary>
    [JsonProperty("last_login")]
    public string LastLogin { get; set; }
    
    /// <summary>
    /// 关联URL列表
    /// </summary>
    [JsonProperty("urls")]
    public List<string>? Urls { get; set; }
    
    /// <summary>
    /// 生成词总数
    /// </summary>
    [JsonProperty("generate_words_total")]
    public ulong? GenerateWordsTotal { get; set; }
    
    /// <summary>
    /// 邀请信息
    /// </summary>
    [JsonProperty("invite")]
    public Invite? Invite { get; set; }
}
