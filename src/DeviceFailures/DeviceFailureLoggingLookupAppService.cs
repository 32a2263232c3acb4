/*
 * Builds a daily count chart of device failure logs for one device over a date range. The service
 * loads every matching log in one repository query, then buckets them in memory by CreationTime
 * into one point per day. It returns a single line series whose point labels and values are both
 * strings.
 */
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.DeviceManagement.DeviceFailures.Dtos;
using Jalrinix.DeviceManagement.DeviceFailures.FailureOperations;
using Jalrinix.DeviceManagement.Dtos;
using Jalrinix.DeviceManagement.FailureModes;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Jalrinix.DeviceManagement.DeviceFailures.FailureOperations.Dtos;
using Jalrinix.Utility.Date;
using System.Linq;

namespace Jalrinix.DeviceManagement.DeviceFailures
{
    /// <summary>
    /// In ABP, setting IsEnabled to false keeps this service from being exposed as an automatic
    /// HTTP API endpoint.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class DeviceFailureLoggingLookupAppService : DeviceManagementAppService, IDeviceFailureLoggingLookupAppService
    {
        private readonly IDeviceFailureLoggingRepository _deviceFailureLoggingRepository;

        public DeviceFailureLoggingLookupAppService(IDeviceFailureLoggingRepository deviceFailureLoggingRepository)
        {
            this._deviceFailureLoggingRepository = deviceFailureLoggingRepository;
        }
        // 获取设备故障处理统计数据
        public async Task<ListResultDto<LineDto>> GetFailureOrderStatusAsync(GetDeviceFailureLoggingRequestDto input)
        {
            List<DeviceFailureLogging> deviceFailureLoggings = await _deviceFailureLoggingRepository.GetListAsync(
                   deviceId: input.DeviceId, beginTime: input.Begin.Begin(), endTime: input.End.End());


            List<LineDto> series = new List<LineDto>() 
            {
                new LineDto{ Name = "工单数量"},
            };
            // TimeSpan.Days truncates, so adding 1 counts the final partial day. For example, a
            // span of 2 days 23 hours gives 3 points. If End is a day or more before Begin, no
            // points are produced.
            var daysCount = (input.End.End() - input.Begin.Begin()).Days + 1;
            for (int i = 0; i < daysCount; i++)
            {
                var dateBegin = input.Begin.Begin().AddDays(i);
                var dateEnd = dateBegin.End();
                // Both bounds are inclusive. The filter rescans the whole loaded list for each
                // day.
                var orders = deviceFailureLoggings.Where(x => x.CreationTime>= dateBegin&&x.CreationTime<=dateEnd).ToList();
                // The label uses the default culture-dependent DateTime format.
                series[0].Data.Add(new NameValue(dateBegin.ToString(), orders.Count.ToString()));
               
            }


            return new ListResultDto<LineDto>
            {
                Items = series
            };
        }
    }
}
