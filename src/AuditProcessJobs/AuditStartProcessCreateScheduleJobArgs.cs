/*
 * Holds what the job needs to start one approval, together with the process record the remote
 * service sends back.
 */
using Jalrinix.DeviceManagement.Audits;
using System;

namespace Jalrinix.DeviceManagement.AuditProcessJobs
{
    public class AuditStartProcessCreateScheduleJobArgs
    {
        /// <summary>
        /// Must be a GUID string, because the job parses it into the relation.
        /// </summary>
        public string BusinessKey { get; set; }
        public string FormInstanceId { get; set; }
        public string OrderPrefix { get; set; }
        public string ProcessName { get; set; }
        /// <summary>
        /// 流程完成回调URL
        /// </summary>
        public string CallBakcApiAddress { get; set; }

        /// <summary>
        /// 审批类型
        /// </summary>
        public AuditEntityType AuditEntityType{ get; set; }

        /// <summary>
        /// 租户ID
        /// </summary>
        public Guid? TenantId { get; set; }
    }

    public class ProcessDto
    {
        /// <summary>
        /// Must be a non-empty GUID string; a null or empty value makes the job throw.
        /// </summary>
        public string Id { get; set; }
        public string Code { get; set; }
        public DateTime StartTime { get; set; }
        public string BusinessKey { get; set; }
        public string EndTime { get; set; }
        public bool Ended { get; set; }
    }
}
