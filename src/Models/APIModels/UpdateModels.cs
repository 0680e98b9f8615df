/*
 * Plain holders for an update-check reply: a code and message around optional data saying whether
 * an update is needed, with a FocusUpdate flag, link, description and version.
 */
namespace selnetor.Models.APIModels
{
    /// <summary>
    /// 更新检查响应模型
    /// </summary>
    public class UpdateCheckResponse
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        public UpdateData? Data { get; set; }
    }

    /// <summary>
    /// 更新数据模型
    /// </summary>
    public class UpdateData
    {
        public bool IsNeedUpdate { get; set; }
        public bool FocusUpdate { get; set; }
        public string? UpdateUrl { get; set; }
        public string? UpdateDesc { get; set; }
        public string? UpdateVersion { get; set; }
    }
}
