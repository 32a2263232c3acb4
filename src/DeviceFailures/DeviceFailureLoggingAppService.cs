/*
 * Records device failures per device and maintenance order, and can promote a record into the
 * failure mode library. CreateAsync acts as an upsert keyed on the device and order pair, and
 * GetAsync reads with the same key. AddToFailureModeAsync reads a stored record and builds three
 * linked library entities from it: a failure mode, then a reason that points at the mode, then a
 * measure that points at both. It then stamps the new mode's code back onto the record, so
 * GetCountOfDeviceFailureAsync and the list filters can later group records by that code. All
 * reads and writes go through the injected repositories.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.AmDevices;
using Jalrinix.DeviceManagement.DeviceFailures.Dtos;
using Jalrinix.DeviceManagement.FailureModes;
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Jalrinix.Workflow.Workflows;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Jalrinix.DeviceManagement.BizData;
using Jalrinix.DeviceManagement.Settings;
using Jalrinix.ExtendPropertyManagement.Domain.Shared.Extend;
using Jalrinix.DeviceManagement.BizData.MeasurePoints;
using Microsoft.Extensions.Configuration;

namespace Jalrinix.DeviceManagement.DeviceFailures
{
    /// <summary>
    /// 设备故障记录
    /// </summary>
    [Authorize]
    [RemoteService(IsEnabled = false)]
    public class DeviceFailureLoggingAppService : DeviceManagementAppService, IDeviceFailureLoggingAppService
    {
        /// <summary>
        /// Holds the failure records; every method here reads or writes through it.
        /// </summary>
        private readonly IDeviceFailureLoggingRepository _deviceFailureLoggingRepository;
        /// <summary>
        /// The mode, reason and measure repositories below are written only by
        /// AddToFailureModeAsync.
        /// </summary>
        private readonly IFailureModeRepository _failureModeRepository;
        private readonly IFailureReasonRepository _failureReasonRepository;
        private readonly IFailureReasonMeasureRepository _failureReasonMeasureRepository;
        private readonly IAttachmentManager _attachmentManager;
        /// <summary>
        /// Resolves the entity type name and id that a new failure mode is attached to.
        /// </summary>
        private readonly FailureModeEntityTypeHelper _failureModeEntityTypeHelper;

        public DeviceFailureLoggingAppService(IDeviceFailureLoggingRepository deviceFailureLoggings,
            IAttachmentManager attachmentManager,
            IFailureModeRepository failureModes,
            IFailureReasonRepository failureReasons,
            IFailureReasonMeasureRepository failureReasonMeasures,
            FailureModeEntityTypeHelper failureModeEntityTypeHelper)
        {
            _deviceFailureLoggingRepository = deviceFailureLoggings;
            _attachmentManager = attachmentManager;
            _failureModeRepository = failureModes;
            _failureReasonRepository = failureReasons;
            _failureReasonMeasureRepository = failureReasonMeasures;
            _failureModeEntityTypeHelper = failureModeEntityTypeHelper;
        }


        /// <summary>
        ///记录加入故障模式库
        /// </summary>
        /// <param name="input">记录Id及编码</param>
        /// <returns></returns>
        public async Task<FailureModeDto> AddToFailureModeAsync(AddToFailureModeDto input)
        {
            //获取记录内容
            var log = await _deviceFailureLoggingRepository.GetAsync(input.LogId);
            //创建故障模式实体
            var entityType = await _failureModeEntityTypeHelper.SetEntityType(FailureObject.TypeInstance, input.ProductTreeId);
            // Name and description come from the record; the code comes from the caller's input,
            // not from the record.
            var failureMode = new FailureMode(GuidGenerator.Create(),
                log.FailureModeName,
                log.Description,
                input.FailureModeCode,
                entityType.EntityTypeName,
                entityType.EntityId,
                CurrentTenant.Id);
            // The mode must be inserted first, because its Id becomes the parent key of the reason
            // and the measure.
            failureMode = await _failureModeRepository.InsertAsync(failureMode);
            //创建故障原因实体
            var failureReason = new FailureReason(GuidGenerator.Create(),
                failureMode.Id,
                log.FailureReason,
                input.FailureReasonCode,
                log.ReasonType);
            // Inserted before the measure so that failureReason.Id is the stored reason's id.
            failureReason = await _failureReasonRepository.InsertAsync(failureReason);
            //创建故障措施实体
            var failureReasonMeasure = new FailureReasonMeasure(GuidGenerator.Create(),
                failureMode.Id,
                failureReason.Id,
                log.Measure);
            await _failureReasonMeasureRepository.InsertAsync(failureReasonMeasure);
            //更新记录
            log.SetFailureModeCode(failureMode.Code);
            await _deviceFailureLoggingRepository.UpdateAsync(log);
            return ObjectMapper.Map<FailureMode, FailureModeDto>(failureMode);
        }
        /// <summary>
        /// 创建或者修正设备报修记录
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<DeviceFailureLoggingDto> CreateAsync(CreateDeviceFailureLoggingDto input)
        {
            // Finds an existing record for this device and order; if several match, FirstOrDefault
            // returns whichever the query yields first.
            DeviceFailureLogging? result = await AsyncExecuter.FirstOrDefaultAsync(
                   (await _deviceFailureLoggingRepository.GetQueryableAsync()).Where(x => input.DeviceId == x.DeviceId && x.OrderId == input.OrderId)
                   );
            if (result == null)
            {
                // No record exists for this device and order, so a new one is created with a fresh
                // id under the current tenant.
                result = new DeviceFailureLogging(GuidGenerator.Create(),
                                                  input.DeviceId,
                                                  input.DeviceName,
                                                  input.DeviceCode,
                                                  input.OrderId,
                                                  input.OrderTitle,
                                                  input.OrderCode,
                                                  input.FailureModeName,
                                                  input.Description,
                                                  input.FailureReason,
                                                  input.ReasonType,
                                                  input.Measure,
                                                  input.FailureModeCode,
                                                  input.FailureCategory,
                                                  CurrentTenant.Id);
                result = await _deviceFailureLoggingRepository.InsertAsync(result);
            }
            else
            {
                // Overwrites every field from the input, including DeviceId and OrderId, which
                // equal the values just matched.
                result.Update(
                     input.DeviceId,
                     input.DeviceName,
                   input.DeviceCode,
                  input.OrderId,
                  input.OrderTitle,
                  input.OrderCode,
                    input.FailureModeName,
                    input.Description,
                    input.FailureReason,
                    input.ReasonType,
                    input.Measure,
                    input.FailureModeCode,
                    input.FailureCategory);
                result = await _deviceFailureLoggingRepository.UpdateAsync(result);
            }
            return ObjectMapper.Map<DeviceFailureLogging, DeviceFailureLoggingDto>(result);
        }
        /// <summary>
        /// 根据设备和工单获取故障记录
        /// </summary> 
        /// <param name="deviceId"></param>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public async Task<DeviceFailureLoggingDto> GetAsync(Guid deviceId, Guid orderId)
        {
            // Uses the same device and order lookup as CreateAsync.
            DeviceFailureLogging? result = await AsyncExecuter.FirstOrDefaultAsync(
                   (await _deviceFailureLoggingRepository.GetQueryableAsync()).Where(x => deviceId == x.DeviceId && x.OrderId == orderId)
                   );
            return ObjectMapper.Map<DeviceFailureLogging, DeviceFailureLoggingDto>(result);
        }

        /// <summary>
        /// 获取某个设备某个编码故障数量
        /// </summary>
        public async Task<int> GetCountOfDeviceFailureAsync(Guid deviceId, string failureModeCode)
        {
            // Records with a null or empty code never match, so an empty failureModeCode yields 0
            // rather than counting uncoded records.
            return await _deviceFailureLoggingRepository.CountAsync(x => x.DeviceId == deviceId && !string.IsNullOrEmpty(x.FailureModeCode) && x.FailureModeCode == failureModeCode);
        }
        /// <summary>
        /// 获取设备失效日志列表
        /// </summary>
        /// <param name="input">输入</param>
        /// <returns></returns>
        public async Task<PagedResultDto<DeviceFailureLoggingDto>> GetListAsync(GetDeviceFailureLoggingInput input)
        {
            // Returns one page of records, shaped by Sorting, MaxResultCount and SkipCount.
            var deviceFailureLoggings = await _deviceFailureLoggingRepository.GetListAsync(input.Filter, input.DeviceId, input.OrderId, 
                input.ReasonType,
                input.FailureCode,
                input.IsNewFailure,
                input.BeginTime,
                input.EndTime,
                input.DeviceCodes,
                input.IsReviewed,
                input.Sorting, input.MaxResultCount, input.SkipCount);
            // Runs the same filters without paging, so the total counts every matching record, not
            // just those on the returned page.
            var count = await _deviceFailureLoggingRepository.GetCountAsync(input.Filter, input.DeviceId, input.OrderId, 
                input.ReasonType,
                input.FailureCode,
                input.IsNewFailure,
                input.BeginTime,
                input.EndTime,
                input.DeviceCodes,
                input.IsReviewed);

            return new PagedResultDto<DeviceFailureLoggingDto>(count, deviceFailureLoggings.Select(x =>
            {
                return ObjectMapper.Map<DeviceFailureLogging, DeviceFailureLoggingDto>(x);
            }).ToList());
        }


    }
}
