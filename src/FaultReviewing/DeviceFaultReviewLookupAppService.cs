/*
 * Turns device fault review records into chart series for a device subtree and date window. Each
 * public method loads matching reviews and groups them into LineDto series, many of whose
 * NameValue values are JSON strings. The failure-mode method needs DeviceId and queries the
 * repository itself. The risk-rank and tree-node methods share GetDeviceFaultReviewsAsync, which
 * can also select by device model and drops reviews without an EntityId. Only the repository is
 * injected; the other services are resolved lazily inside each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Jalrinix.DeviceManagement.RiskAssessments;
using Jalrinix.DeviceManagement.WorkOrders.Dtos;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.Utility.Date;
using Newtonsoft.Json;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using FailureModes = Jalrinix.DeviceManagement.FailureModes;

namespace Jalrinix.DeviceManagement.FaultReviewing
{
    public class DeviceFaultReviewLookupAppService : DeviceManagementAppService, IDeviceFaultReviewLookupAppService
    {
        private readonly IDeviceFaultReviewRepository _deviceFaultReviewRepository;

        public DeviceFaultReviewLookupAppService(IDeviceFaultReviewRepository deviceFaultReviewRepository)
        {
            _deviceFaultReviewRepository = deviceFaultReviewRepository;
        }
        /// <summary>
        /// Wraps each review's FailureReason in an anonymous object so Newtonsoft serializes the
        /// list as an array of {"Value": reason} items; an empty input serializes to "[]".
        /// </summary>
        private static List<object> ToObject(List<DeviceFaultReview> reviews)
        {
            var list = new List<object>();
            foreach (var review in reviews)
            {
                list.Add(new { Value = review.FailureReason });
            }
            return list;
        }
        /// <summary>
        /// DeviceModelId takes precedence: every device of that model is expanded through the
        /// product tree and DeviceId is ignored. If neither id is set, deviceIds stays empty,
        /// Contains matches nothing and the result is empty. Overlapping subtrees may add an id
        /// twice, which does not change the filter.
        /// </summary>
        private async Task<List<DeviceFaultReview>> GetDeviceFaultReviewsAsync(GetFaultStatisticsRequestInput input)
        {
            var deviceAppService = LazyServiceProvider.LazyGetRequiredService<IDeviceAppService>();
            var treeAppService = LazyServiceProvider.LazyGetRequiredService<IProductTreeAppService>();
            LazyServiceProvider.LazyGetRequiredService<IRiskAssessmentResultAppService>();

            var deviceIds = new List<Guid>();
            if (input.DeviceModelId.HasValue)
            {
                var devices = await deviceAppService.GetDevicesByModelIdAsync(input.DeviceModelId.Value);
                foreach (var deviceId in devices.Items.Select(x => x.Id))
                {
                    deviceIds.AddRange(await treeAppService.GetDeviceIdsAsync(deviceId));
                }
            }

            if (!input.DeviceModelId.HasValue)
            {
                if (input.DeviceId.HasValue)
                {
                    deviceIds.AddRange(await treeAppService.GetDeviceIdsAsync(input.DeviceId.Value));
                }
            }

            // Both date bounds are inclusive, after Begin() and End() adjust BeginTime and
            // EndTime.
            var reviews = await _deviceFaultReviewRepository
                .GetListAsync(x =>
                        deviceIds.Contains(x.DeviceId) &&
                        x.CreationTime >= input.BeginTime.Begin() &&
                        x.CreationTime <= input.EndTime.End()
                );
            // Blank EntityIds are removed in memory after the query, so callers grouping by
            // EntityId never get an empty or whitespace key.
            return reviews.Where(x => !string.IsNullOrWhiteSpace(x.EntityId)).ToList();
        }

        /// <summary>
        /// 根据故障模式统计故障
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public async Task<ListResultDto<LineDto>> GetDeviceFaultStatisticsByFailureModeAsync(GetFaultStatisticsRequestInput input)
        {
            var treeAppService = LazyServiceProvider.LazyGetRequiredService<IProductTreeAppService>();
            // Only DeviceId is used here; a DeviceModelId on the input has no effect on this
            // statistic.
            if (!input.DeviceId.HasValue)
            {
                throw new UserFriendlyException("请输入要统计的设备Id");
            }

            // The device itself and its tree descendants, as returned by the product tree, form
            // the filter set.
            List<Guid> deviceIds = await treeAppService.GetDeviceIdsAsync(input.DeviceId.Value);
            var reviews =
               await _deviceFaultReviewRepository
                .GetListAsync(x =>
                        deviceIds.Contains(x.DeviceId) &&
                        x.CreationTime >= input.BeginTime.Begin() &&
                        x.CreationTime <= input.EndTime.End()
                );
            // Groups on the code alone; the series name takes FailureModeName from the first
            // review in each group, so one code always gives one series even if names differ.
            var categorizeByFailureModes = reviews.GroupBy(x => x.FailureModeCode).ToList();
            List<LineDto> dtos = new List<LineDto>();
            foreach (var categorizeByFailureMode in categorizeByFailureModes)
            {
                LineDto data = new LineDto()
                {
                    Name = $"{categorizeByFailureMode.First().FailureModeName}/{categorizeByFailureMode.First().FailureModeCode}",
                    Data = new List<NameValue>() 
                };
                // Every failure-mode series always holds the same five categories in this fixed
                // order. A category with no reviews still appears with the value "[]". A review
                // whose ReasonType is none of these five is counted in no category.
                data.Data.Add(new NameValue("人", JsonConvert.SerializeObject(ToObject(
                    categorizeByFailureMode.Where(x => x.ReasonType == FailureModes.FailureReasonType.Human).ToList()))));
                data.Data.Add(new NameValue("机", JsonConvert.SerializeObject(ToObject(
                    categorizeByFailureMode.Where(x => x.ReasonType == FailureModes.FailureReasonType.Machine).ToList()))));
                data.Data.Add(new NameValue("料", JsonConvert.SerializeObject(ToObject(
                    categorizeByFailureMode.Where(x => x.ReasonType == FailureModes.FailureReasonType.Material).ToList()))));
                data.Data.Add(new NameValue("法", JsonConvert.SerializeObject(ToObject(
                    categorizeByFailureMode.Where(x => x.ReasonType == FailureModes.FailureReasonType.Method).ToList()))));
                data.Data.Add(new NameValue("环", JsonConvert.SerializeObject(ToObject(
                    categorizeByFailureMode.Where(x => x.ReasonType == FailureModes.FailureReasonType.Environment).ToList()))));
                    dtos.Add(data);
            }

            #region 统计
            // Appended after all failure-mode series, so it is always the last item. It applies
            // the same five-way split to every review in the window regardless of failure mode.
            LineDto summaryDto = new LineDto()
            {
                Name = $"统计",
                Data = new List<NameValue>()
            };
            summaryDto.Data.Add(new NameValue("人", JsonConvert.SerializeObject(ToObject(
                reviews.Where(x => x.ReasonType == FailureModes.FailureReasonType.Human).ToList()))));
            summaryDto.Data.Add(new NameValue("机", JsonConvert.SerializeObject(ToObject(
                reviews.Where(x => x.ReasonType == FailureModes.FailureReasonType.Machine).ToList()))));
            summaryDto.Data.Add(new NameValue("料", JsonConvert.SerializeObject(ToObject(
                reviews.Where(x => x.ReasonType == FailureModes.FailureReasonType.Material).ToList()))));
            summaryDto.Data.Add(new NameValue("法", JsonConvert.SerializeObject(ToObject(
                reviews.Where(x => x.ReasonType == FailureModes.FailureReasonType.Method).ToList()))));
            summaryDto.Data.Add(new NameValue("环", JsonConvert.SerializeObject(ToObject(
                reviews.Where(x => x.ReasonType == FailureModes.FailureReasonType.Environment).ToList()))));
            dtos.Add(summaryDto);

            #endregion
            return new ListResultDto<LineDto>()
            {
                Items = dtos
            };
        }


        /// <summary>
        /// 根据风险等级统计故障
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<LineDto>> GetDeviceFaultStatisticsByRiskRankAsync(GetFaultStatisticsRequestInput input)
        {
            // Output order is fixed: the monthly trend first, then the risk-rank share, then one
            // series per EntityId.
            var reviews = await GetDeviceFaultReviewsAsync(input);
            var dtos = new List<LineDto>();
            var trendDto = new LineDto()
            {
                Name = $"故障趋势图",
                Data = new List<NameValue>()
            };
            // Both ends are cut to the first of their month, so every calendar month from
            // BeginTime through EndTime gets a point. For example, a begin in mid-January and an
            // end in early March yield January, February and March. Months with no reviews get
            // "0". If EndTime falls in an earlier month than BeginTime, the trend has no points.
            for (DateTime month = Convert.ToDateTime(input.BeginTime.ToString("yyyy-MM-01")); month <= Convert.ToDateTime(input.EndTime.ToString("yyyy-MM-01")); month = month.AddMonths(1))
            {
                var count = reviews.Where(x => x.CreationTime.Year == month.Year && x.CreationTime.Month == month.Month).Count();
                trendDto.Data.Add(new NameValue(month.ToString("yyyy-MM"), count.ToString()));
            }
            dtos.Add(trendDto);
            // Only reviews with a RiskRankId count. Grouping is by the rank's Name, so the share
            // is per distinct name, in order of first appearance.
            var reviewsByRiskRank = reviews.Where(x => x.RiskRankId.HasValue).GroupBy(x => x.RiskRank.Name);
            var riskRankShareDto = new LineDto()
            {
                Name = $"故障风险等级占比",
                Data = new List<NameValue>()
            };
            foreach (var riskRankGroup in reviewsByRiskRank)
            {
                riskRankShareDto.Data.Add(new NameValue(riskRankGroup.Key, riskRankGroup.Count().ToString()));
            }
            dtos.Add(riskRankShareDto);


            // EntityIds are never blank here, because GetDeviceFaultReviewsAsync filters them out.
            // The series Value is the FailureCategory of the group's first review.
            var reviewGroups = reviews.GroupBy(x => x.EntityId);

            foreach (var reviewGroup in reviewGroups)
            {
                var lineDto = new LineDto()
                {
                    Name = $"{reviewGroup.Key}",
                    Value = reviewGroup.FirstOrDefault().FailureCategory,
                    Data = new List<NameValue>()
                };
                // Each entity value is nested as risk rank name, then reason type, then failure
                // reason, with the full review objects serialized at the innermost level. Reviews
                // without a rank are left out, so such an entity gets empty Data.
                var riskRankGroups = reviewGroup.Where(x => x.RiskRankId.HasValue).GroupBy(x => x.RiskRank.Name);
                foreach (var riskRankGroup in riskRankGroups)
                {
                    var reasonTypeDtos = new List<LineDto>();
                    foreach (var reasonTypeGroup in riskRankGroup.GroupBy(x => x.ReasonType))
                    {
                        var reasonTypeDto = new LineDto()
                        {
                            Name = reasonTypeGroup.Key.ToString(),
                            Data = new List<NameValue>()
                        };
                        foreach (var reasonGroup in reasonTypeGroup.GroupBy(x => x.FailureReason))
                        {
                            // The key is the reason text and the value is a JSON array of every
                            // review in that entity, rank, type and reason group.
                            reasonTypeDto.Data.Add(new NameValue(reasonGroup.Key, JsonConvert.SerializeObject(reasonGroup.ToList())));
                        }
                        reasonTypeDtos.Add(reasonTypeDto);
                    }
                    // The reason-type DTOs are serialized here, and their Data values are already
                    // JSON strings, so a consumer must decode JSON twice to reach the reviews.
                    lineDto.Data.Add(new NameValue(riskRankGroup.Key, JsonConvert.SerializeObject(reasonTypeDtos)));
                }

                dtos.Add(lineDto);
            }
            return new ListResultDto<LineDto>()
            {
                Items = dtos
            };
        }
        /// <summary>
        /// 获取设备树结构风险等级
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<LineDto>> GetTreeNodeRiskLevelAsync(GetFaultStatisticsRequestInput input)
        {
            // Produces one series per EntityId, in order of first appearance, each carrying at
            // most one risk rank.
            var reviews = await GetDeviceFaultReviewsAsync(input);
            var dtos = new List<LineDto>();
            var reviewGroups = reviews.GroupBy(x => x.EntityId);

            foreach (var reviewGroup in reviewGroups)
            {
                var lineDto = new LineDto()
                {
                    Name = $"{reviewGroup.Key}",
                    Value = reviewGroup.FirstOrDefault().FailureCategory,
                    Data = new List<NameValue>()
                };
                // Picks the review with the highest RPN. On a tie, OrderByDescending is stable, so
                // the earliest review in the group wins.
                var topReview = reviewGroup.OrderByDescending(x => x.RPN).FirstOrDefault();
                // If the top-RPN review has no rank, the entity is still returned with empty Data.
                // A lower-RPN ranked review is never used in its place.
                if (topReview != null && topReview.RiskRankId.HasValue)
                {
                    // The key is the rank name, and the value is the whole top review serialized
                    // to JSON.
                    lineDto.Data.Add(new NameValue(topReview.RiskRank.Name, JsonConvert.SerializeObject(topReview)));
                }

                dtos.Add(lineDto);
            }
            return new ListResultDto<LineDto>()
            {
                Items = dtos
            };
        }
    }
}
