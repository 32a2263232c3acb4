/*
 * Gives the JSON body that the job PUTs to the remote service; Variables carries the "callBackUrl"
 * entry.
 */
using System.Collections.Generic;

namespace Jalrinix.DeviceManagement.AuditProcessJobs
{
    public class RemoteCreateStartProcessDto
    {
        public string BusinessKey { get; set; }
        public string FormInstanceId { get; set; }
        public string OrderPrefix { get; set; }
        public string ParentProcessInstanceId { get; set; }
        public string ProcessName { get; set; }
        public string TemplateId { get; set; }
        public Dictionary<string, object> Variables { get; set; }
    }
}
