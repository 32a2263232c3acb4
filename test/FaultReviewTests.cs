/*
 * Integration tests for device fault reviews, which are records keyed by work order. They cover
 * RPN scoring from risk-assessment results, risk-reduction measures and their executions,
 * statistics charts and workflow callbacks. CreateFaultAsync seeds a device, can bind it to an
 * asset, finds the device's product tree node and creates the fault that each test then works on
 * through named service calls. Some steps seed repositories or read entities in process, where no
 * call exposes the data.
 */
using System.Text.Json;
using Jalrinix.DeviceManagement.FaultReviewing;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.DeviceManagement.RiskAssessments;
using Jalrinix.AssetManagement.Assets;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;
using EquipmentDevice = Jalrinix.EquipmentManagement.Devices.Device;

namespace Jalrinix.DeviceManagement
{
    public class FaultReviewTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public FaultReviewTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// The fault records failure mode "泄漏"/FM1 and reason "密封老化" against the device's tree
        /// node. That data is what the statistics charts later group by.
        /// </summary>
        private async Task<(Guid OrderId, Guid DeviceId, Guid NodeId)> CreateFaultAsync(Guid? modelId = null, string assetPlace = null)
        {
            var deviceId = await DeviceReviewTests.SeedDeviceAsync(_host, true, modelId);
            // Only when a place is given is the device bound to a new asset that carries it.
            if (assetPlace != null)
            {
                await _host.InProcessAsync(async sp =>
                {
                    var asset = await sp.GetRequiredService<IRepository<Asset, Guid>>().InsertAsync(new Asset(Guid.NewGuid()) { PlaceOfStorage = assetPlace });
                    var devices = sp.GetRequiredService<IRepository<EquipmentDevice, Guid>>();
                    (await devices.GetAsync(deviceId)).AssetId = asset.Id;
                });
            }
            // The node id is read from the device's product tree. The fault is then created
            // against that node, and the tree query later looks it up by the same id.
            var nodeId = await _host.InProcessAsync(async sp => (await sp.GetRequiredService<Jalrinix.ProductStructureManagement.ProductStructures.IProductTreeAppService>()
                .GetTreeByProductTypeAsync(default, deviceId, false, false)).Id);
            var orderId = Guid.NewGuid();
            var input = new { OrderId = orderId, DeviceId = deviceId, OrderCode = "WX01", EntityType = 1, EntityId = nodeId, FailureModeCode = "FM1",
                FailureModeName = "泄漏", ReasonType = 2, FailureReason = "密封老化" };
            await _host.CallAsync<JsonElement>("DeviceFaultReview", "Create", new { input });
            // A second Create for the same order returns the existing record: orderCode stays
            // "WX01" and is not replaced by "X".
            var again = await _host.CallAsync<JsonElement>("DeviceFaultReview", "Create", new { input = new { OrderId = orderId, DeviceId = deviceId, OrderCode = "X" } });
            Assert.Equal("WX01", again.GetProperty("orderCode").GetString());
            return (orderId, deviceId, nodeId);
        }

        [Fact]
        public async Task A_fault_gets_its_rpn_and_a_measure_executed_on_its_device()
        {
            await _host.CallAsync<JsonElement>("RiskAssessment", "DataSeed", null);
            var (orderId, deviceId, nodeId) = await CreateFaultAsync();
            await _host.InProcessAsync(async sp =>
            {
                var results = sp.GetRequiredService<IRiskAssessmentResultRepository>();
                // Two P scores and one each of S and D, all tied to this order through the "fault"
                // business type and the order id string. The expected RPN of 200 is consistent
                // with P averaging 5, then 5 × 5 × 8.
                foreach (var (name, scope) in new[] { ("P", 4m), ("P", 6m), ("S", 5m), ("D", 8m) })
                {
                    await results.InsertAsync(new RiskAssessmentResult(Guid.NewGuid(), Guid.NewGuid(), "RPN", Guid.NewGuid(), name, scope, Guid.NewGuid(), "张三",
                        "fault", orderId.ToString(), null, null, name + "依据", DeviceManagementHostFactory.TenantId));
                }
            });

            // BusinessTypeNames selects which assessment results count toward the RPN, and "fault"
            // matches the rows seeded above.
            await _host.CallAsync<JsonElement>("DeviceFaultReview", "SubmitRpn", new { input = new { OrderId = orderId, BusinessTypeNames = new[] { "fault" } } });
            var measured = await _host.CallAsync<JsonElement>("DeviceFaultReview", "SubmitMeasure", new { input = new { OrderId = orderId, Measure = "更换密封", IsTriggerCC = true } });
            await _host.CallAsync<JsonElement>("DeviceFaultReview", "SubmitMeasure", new { input = new { OrderId = orderId, Measure = "更换密封圈" } });

            var fault = await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetByOrderId", new { orderId });
            Assert.Equal(200m, fault.GetProperty("rpn").GetDecimal());
            Assert.Equal("高风险", fault.GetProperty("riskRank").GetProperty("name").GetString());
            var evaluation = fault.GetProperty("faultEvaluation");
            Assert.Equal(measured.GetProperty("faultEvaluation").GetProperty("measureCode").GetString(), evaluation.GetProperty("measureCode").GetString());
            // The measure code begins with today's date as yyyyMMdd.
            Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), evaluation.GetProperty("measureCode").GetString());
            Assert.Equal("更换密封圈", evaluation.GetProperty("measure").GetString());
            // A single execution, on the fault's device, is expected after both submits.
            Assert.Equal(deviceId, evaluation.GetProperty("faultEvaluationExecutions").EnumerateArray().Single().GetProperty("entityId").GetGuid());

            // BeginTime and EndTime are both today, and the range still finds the fault made
            // today.
            var page = await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetList", new { input = new { DeviceId = deviceId, IsHasMeasureToReduceRisk = true,
                BeginTime = DateTime.Today, EndTime = DateTime.Today } });
            Assert.Equal(1, page.GetProperty("totalCount").GetInt64());
            var tree = (await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetTreeWithDeviceFaultReviews", new { treeNodeId = nodeId })).GetProperty("items");
            Assert.Equal(1, tree.EnumerateArray().Single().GetProperty("deviceFaultReviews").GetArrayLength());

            var input = new GetFaultStatisticsRequestInput { DeviceId = deviceId, BeginTime = DateTime.Today, EndTime = DateTime.Today };
            var charts = await _host.InProcessAsync(async sp =>
            {
                var lookup = sp.GetRequiredService<IDeviceFaultReviewLookupAppService>();
                return (await lookup.GetDeviceFaultStatisticsByFailureModeAsync(input), await lookup.GetDeviceFaultStatisticsByRiskRankAsync(input),
                    await lookup.GetTreeNodeRiskLevelAsync(input));
            });
            // The failure-mode chart names its series "name/code" and adds a "统计" series. Its "料"
            // point holds the reasons as a JSON array.
            Assert.Equal(new[] { "泄漏/FM1", "统计" }, charts.Item1.Items.Select(x => x.Name));
            Assert.Equal("[{\"Value\":\"密封老化\"}]", charts.Item1.Items[0].Data.Single(x => x.Name == "料").Value);
            Assert.Equal("1", charts.Item2.Items[0].Data.Single().Value);
            Assert.Equal("高风险", charts.Item2.Items[1].Data.Single().Name);
            // The node risk chart names each series by the node id as a string.
            Assert.Equal("高风险", charts.Item3.Items.Single(x => x.Name == nodeId.ToString()).Data.Single().Name);
        }

        [Fact]
        public async Task A_fault_on_a_device_bound_to_an_asset_keeps_the_assets_place_of_storage()
        {
            var (orderId, _, _) = await CreateFaultAsync(assetPlace: "二号库房");
            var fault = await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetByOrderId", new { orderId });
            Assert.Equal("二号库房", fault.GetProperty("placeOfStorage").GetString());
        }

        [Fact]
        public async Task Rpn_and_measure_are_refused_for_an_unknown_order_or_a_blank_measure()
        {
            var unknown = await _host.PostAsync("DeviceFaultReview", "SubmitRpn", new { input = new { OrderId = Guid.NewGuid() } });
            Assert.Contains("设备故障记录不存在", await unknown.Content.ReadAsStringAsync());
            // A blank measure is refused before the order is looked up, since this order id does
            // not exist either.
            var blank = await _host.PostAsync("DeviceFaultReview", "SubmitMeasure", new { input = new { OrderId = Guid.NewGuid(), Measure = " " } });
            Assert.Contains("措施不能为空", await blank.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Executions_are_added_once_given_work_orders_and_completed_by_the_workflow_callback()
        {
            var (orderId, _, _) = await CreateFaultAsync();
            var fault = await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetByOrderId", new { orderId });
            var evaluation = await _host.CallAsync<JsonElement>("FaultEvaluation", "UpdateOrCreate", new { input = new { FaultReviewId = fault.GetProperty("id").GetGuid(),
                ResultInfo = "已评估", FaultEvaluationExecutions = new object[0] } });
            var evaluationId = evaluation.GetProperty("id").GetGuid();
            var entityId = Guid.NewGuid();
            var added = await _host.CallAsync<JsonElement>("FaultEvaluation", "CreateFaultEvaluationExecution", new { input = new { FaultEvaluationId = evaluationId, EntityId = entityId } });
            var duplicate = await _host.PostAsync("FaultEvaluation", "CreateFaultEvaluationExecution", new { input = new { FaultEvaluationId = evaluationId, EntityId = entityId } });
            // A second execution for the same evaluation and entity is refused with the "处理记录已存在"
            // message.
            Assert.Contains("处理记录已存在", await duplicate.Content.ReadAsStringAsync());
            // Adding an execution marks the fault review as reviewed.
            Assert.True((await _host.CallAsync<JsonElement>("DeviceFaultReview", "GetByOrderId", new { orderId })).GetProperty("isReviewed").GetBoolean());

            var id = added.GetProperty("faultEvaluationExecutions")[0].GetProperty("id").GetGuid();
            var set = await _host.CallAsync<JsonElement>("FaultEvaluation", "SetFaultEvaluationExecutionOrder", new { input = new { Id = id, CorrespondOrderCode = "GD1" } });
            // The status is read as an int because the JSON carries the enum as a number.
            Assert.Equal((int)CorrespondOrderStatus.Created, set.GetProperty("correspondOrderStatus").GetInt32());
            // Two callbacks are sent with different business types and end events. The test checks
            // only the state after both, not after each one.
            await _host.CallAsync<JsonElement>("FaultEvaluation", "WorkflowCallback", new { input = new { BusinessId = id.ToString(), BusinessType = "risk.reduction.measures", EndEventName = "驳回" } });
            await _host.CallAsync<JsonElement>("FaultEvaluation", "WorkflowCallback", new { input = new { BusinessId = id.ToString(), BusinessType = "risk.reduction.measures.x", EndEventName = "结束" } });

            // The execution is read straight from its repository to check the completion fields.
            var execution = await _host.InProcessAsync(async sp => await sp.GetRequiredService<Volo.Abp.Domain.Repositories.IRepository<FaultEvaluationExecution, Guid>>().GetAsync(id));
            Assert.Equal(CorrespondOrderStatus.Completed, execution.CorrespondOrderStatus);
            Assert.Equal("GD1", execution.CorrespondOrderCode);
            Assert.NotNull(execution.CompleteDateTime);
        }
    }
}
