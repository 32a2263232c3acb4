namespace Jalrinix.DeviceManagement.AuditProcessJobs
{
    /// <summary>
    /// Bound from configuration; all three values are read when each approval process is started.
    /// </summary>
    public class AuditProcessOptions
    {
        /// <summary>
        /// 远程的业务页面地址
        /// </summary>
        public string RemoteAddress { get; set; }
        /// <summary>
        /// 审批完成回调业务URL
        /// </summary>
        public string CallBackUrl { get; set; }
        /// <summary>
        /// 流程模板
        /// </summary>
        public string TemplateId { get; set; }
    }
}
