/*
 * Builds a per-day chart of how many results of each risk rank a device received in confirmed
 * reviews over a date range. Reviews are loaded once. Then, for each day, the reviews created that
 * day are gathered, their results are narrowed to the device, and the counts go into three line
 * series.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.Utility.Date;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    [RemoteService(IsEnabled = false)]
    public class DeviceReviewLookupAppService
        : DeviceManagementAppService,
        IDeviceReviewLookupAppService
    {
        private readonly IDeviceReviewRepository _deviceReviewRepository;
        private readonly IDeviceReviewResultRepository _deviceReviewResultRepository;

        public DeviceReviewLookupAppService(
            IDeviceReviewRepository deviceReviewRepository, IDeviceReviewResultRepository deviceReviewResultRepository)
        {
            _deviceReviewRepository = deviceReviewRepository;
            _deviceReviewResultRepository = deviceReviewResultRepository;
        }

        public async Task<ListResultDto<LineDto>> HistoriesAsync(GetDeviceReviewHistoryRequestDto input)
        {
            // Fetches reviews in state 已确认 in one call, with the device id passed as a filter. The
            // days are then bucketed in memory rather than queried one by one.
            var allHistories = await _deviceReviewRepository.GetListAsync(null, input.DeviceId, null, null, DeviceReviewState.已确认,
                input.Begin.Begin(), input.End.End(), true, null, 0, 1000);
            // Series order matters: indexes 0, 1 and 2 below are counted against these exact
            // names, so each name must equal a RiskRankName value.
            var result = new List<LineDto>()
            {
                new LineDto(){Name="高风险"},
                new LineDto(){Name="中风险"},
                new LineDto(){Name="低风险"}
            };
            // TimeSpan.Days truncates, so a span of 2 days and some hours gives 3 points, one for
            // each day from the start.
            var allDays = (input.End.End() - input.Begin.Begin()).Days + 1;
            for (var i = 0; i < allDays; i++)
            {
                var begin = input.Begin.Begin().AddDays(i);
                var end = begin.End();
                var dayReviews = allHistories.Where(x => x.CreationTime >= begin && x.CreationTime <= end).ToList();
                
                var deviceReviewResults = new List<DeviceReviewResult>();
                foreach (var review in dayReviews)
                {
                    deviceReviewResults.AddRange(review.DeviceReviewResults);
                }

                // A review may hold results for other devices, so only the requested device's
                // results are counted.
                deviceReviewResults = deviceReviewResults.Where(x => x.DeviceId == input.DeviceId).ToDynamicList<DeviceReviewResult>();
                // Each point uses the day's start time as its label and the count as a string
                // value.
                result[0].Data.Add(new NameValue(begin.ToString(), deviceReviewResults.Count(x => x.RiskRankName=="高风险").ToString()));
                result[1].Data.Add(new NameValue(begin.ToString(), deviceReviewResults.Count(x => x.RiskRankName == "中风险").ToString()));
                result[2].Data.Add(new NameValue(begin.ToString(), deviceReviewResults.Count(x => x.RiskRankName == "低风险").ToString()));
            }

            return new ListResultDto<LineDto>(result);
        }
    }
}
