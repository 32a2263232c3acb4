/*
 * Starts an approval process on a remote service as a background job, then stores a local record
 * linking the business entity to the process instance it created. The job PUTs a JSON body built
 * from the job arguments and the configured options to Options.RemoteAddress. The HTTP client,
 * serializer and logger come lazily from RemoteServiceBase, so its ServiceProvider must be set
 * before ExecuteAsync runs. A non-success status throws through the base helper, and a reply with
 * no process id is logged and throws, so the relation is inserted only after a usable id is
 * returned.
 */
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.ProcessInstances;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Microsoft.Extensions.Options;

namespace Jalrinix.DeviceManagement.AuditProcessJobs
{
    public class AuditStartProcessCreateScheduleJob : RemoteServiceBase,IAsyncBackgroundJob<AuditStartProcessCreateScheduleJobArgs>, ITransientDependency
    {
        private readonly IProcessInstanceRelationRepository _processInstanceRelations;
        public ICurrentTenant CurrentTenant { get; set; }
        public AuditProcessOptions Options { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }
        public AuditStartProcessCreateScheduleJob(                
            IProcessInstanceRelationRepository processInstanceRelations,
            IOptions<AuditProcessOptions> options
        )
        {
            this.Options = options.Value;
            _processInstanceRelations = processInstanceRelations;
        }

        /// <summary>
        /// The remote process is created before the local relation is saved, so a failed GUID parse
        /// or insert after the PUT leaves a started remote process with no local record.
        /// </summary>
        public async Task ExecuteAsync(AuditStartProcessCreateScheduleJobArgs args)
        {
            var client = DynamicProxyHttpFactory.Create();
            // The callback variable is plain string concatenation, so any separator between
            // CallBackUrl and CallBakcApiAddress must already be in one of them.
            var dto = new RemoteCreateStartProcessDto()
            {
                BusinessKey = args.BusinessKey,
                FormInstanceId = args.FormInstanceId,
                OrderPrefix = args.OrderPrefix,
                ProcessName = args.ProcessName,
                ParentProcessInstanceId = "",
                TemplateId = this.Options.TemplateId,
                Variables = new()
                {
                    { "callBackUrl", Options.CallBackUrl + args.CallBakcApiAddress}
                }
            };

            // StringContent does not use application/json by default, so the content type is
            // replaced right after construction.
            var content = new StringContent(JsonSerializer.Serialize(dto));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var response = await client.PutAsync(Options.RemoteAddress, content).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // ThrowExceptionForResponseAsync always throws, so a failed status never reaches
                // the parsing below.
                await ThrowExceptionForResponseAsync(response).ConfigureAwait(false);
            }

            var jsonResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            var processDto = JsonSerializer.Deserialize<ProcessDto>(jsonResult);
            // IsNullOrEmpty is the ABP string extension, so both a null and an empty Id count as a
            // failed start.
            if (processDto==null || processDto.Id.IsNullOrEmpty())
            {
                Logger.LogInformation("错误信息：" + jsonResult);
                Logger.LogInformation("错误码：" + response.StatusCode.ToString());
                throw new UserFriendlyException("开始一条审批流程错误");
            }
            // Guid.Parse throws a FormatException unless both BusinessKey and the returned Id are
            // GUID strings.
            var relation = new ProcessInstanceRelation(
                GuidGenerator.Create(),
                Guid.Parse(args.BusinessKey),
                Guid.Parse(processDto.Id),
                args.AuditEntityType,
                args.TenantId
            );
            await _processInstanceRelations.InsertAsync(relation);
            return;
        }
    }
}
