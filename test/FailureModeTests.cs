/*
 * Integration tests that drive the failure-mode library of a running host, mostly through named
 * service calls that return JSON, and sometimes through services resolved in process to seed data
 * or read repositories directly. They cover failure modes and how they link to devices, per-owner
 * code uniqueness and permission refusals, copying modes from a template to a product node,
 * reasons with their measures and attached files, and device failure logs, including how they are
 * counted, charted and turned into library entries. Each test makes fresh GUIDs and codes so it
 * does not clash with data left by other tests that share the host fixture.
 */
using System.Net;
using System.Text.Json;
using Am.AssetProperty;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.DeviceFailures;
using Jalrinix.DeviceManagement.DeviceFailures.Dtos;
using Jalrinix.DeviceManagement.FailureModes;
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Jalrinix.DeviceManagement.Products;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// The class fixture shares one host across these tests, so any data a test writes is still
    /// there for the tests that run after it.
    /// </summary>
    public class FailureModeTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public FailureModeTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// Posts to a named service method and returns the body as a JsonElement, so assertions
        /// read camelCase properties. Tests that need the status code or the error text use
        /// _host.PostAsync instead.
        /// </summary>
        private Task<JsonElement> Call(string service, string method, object body) => _host.CallAsync<JsonElement>(service, method, body);

        /// <summary>
        /// Resolves TService from the in-process service provider and runs the action on it. This
        /// lets a test reach repositories and app services that have no HTTP call.
        /// </summary>
        private Task<T> Use<TService, T>(Func<TService, Task<T>> action) => _host.InProcessAsync(sp => action(sp.GetRequiredService<TService>()));

        private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

        /// <summary>A product tree node bound to a new asset with the code; returns (node, asset).</summary>
        private async Task<(Guid Node, Guid Asset)> NodeWithAssetAsync(string assetCode)
        {
            // Both ids are made here rather than by the repositories, so the caller can compare
            // them with link rows later.
            Guid node = Guid.NewGuid(), asset = Guid.NewGuid();
            await _host.InProcessAsync(async sp =>
            {
                // The asset is stored under its code, and the tree node below refers to it only by
                // that code through AddAsset. Creating a mode on the node is then expected to link
                // the mode to this asset's id.
                await sp.GetRequiredService<IRepository<Asset, Guid>>().InsertAsync(new Asset(asset, assetCode));
                var tree = new ProductTree(node, "电机", "N1", "A1", null, null, DeviceManagementHostFactory.TenantId);
                tree.AddAsset(assetCode);
                await sp.GetRequiredService<IProductTreeRepository>().InsertAsync(tree);
            });
            return (node, asset);
        }

        /// <summary>
        /// Reads the DeviceFailureMode link rows of one mode straight from the repository. These
        /// links are how a mode is tied to concrete devices.
        /// </summary>
        private Task<List<DeviceFailureMode>> LinksAsync(Guid failureModeId)
            => Use<IRepository<DeviceFailureMode, Guid>, List<DeviceFailureMode>>(r => r.GetListAsync(x => x.FailureModeId == failureModeId));

        /// <summary>
        /// Builds one anonymous file entry per token: the token is reused as the file name with
        /// ".png" added, and SortNum is the index. For example, Files("a","b") gives SortNum 0 and
        /// 1, and Files() gives an empty sequence.
        /// </summary>
        private static object Files(params string[] tokens) => tokens.Select((t, i) => new { FileToken = t, FileName = t + ".png", FileType = "png", FileSize = 1, SortNum = i });

        [Fact]
        public async Task Failure_modes_of_a_node_are_kept_linked_to_its_devices_and_listed_by_device_code()
        {
            var (node, asset) = await NodeWithAssetAsync("PUMP-1");
            var mode = await Call("FailureMode", "Create", new { input = new { Name = "轴承磨损", Result = "振动", Code = "FM01", FailureObject = FailureObject.ProductTree, FailureObjectId = node } });
            // A mode whose owner is a product tree node is expected to get exactly one link, to
            // the asset bound to that node.
            Assert.Equal(asset, Assert.Single(await LinksAsync(Id(mode))).DeviceId);
            await Call("FailureReason", "Create", new { input = new { FailureModeId = Id(mode), Reason = "缺油", Code = "R1", ReasonType = FailureReasonType.Method } });

            var updated = await Call("FailureMode", "Update", new { id = Id(mode), input = new { Name = "轴承损坏", Result = "停机", Code = "FM02", FailureObject = FailureObject.ProductTree, FailureObjectId = node } });
            Assert.Equal("FM02", updated.GetProperty("code").GetString());
            // Updating the mode must not add a second link for the same device.
            Assert.Single(await LinksAsync(Id(mode)));
            Assert.Equal("轴承损坏", (await Call("FailureMode", "Get", new { id = Id(mode) })).GetProperty("name").GetString());
            // GetList filters by owner plus a text Filter. "损坏" only appears in the updated name,
            // so a total of 1 shows that the search uses the new name.
            var page = await Call("FailureMode", "GetList", new { input = new { FailureObject = FailureObject.ProductTree, FailureObjectId = node, Filter = "损坏", MaxResultCount = 10 } });
            Assert.Equal(1, page.GetProperty("totalCount").GetInt64());

            // GetListByDevice finds modes through the device code that is bound to the node. Each
            // item carries the mode and its reasons, so the reason made before the update still
            // shows up.
            var byDevice = (await Call("FailureMode", "GetListByDevice", new { deviceCode = "PUMP-1" })).GetProperty("items");
            Assert.Equal("FM02", Assert.Single(byDevice.EnumerateArray()).GetProperty("failureMode").GetProperty("code").GetString());
            Assert.Equal("缺油", byDevice[0].GetProperty("reasons")[0].GetProperty("reason").GetString());
            // An unknown device code gives an empty items array and not an error.
            Assert.Empty((await Call("FailureMode", "GetListByDevice", new { deviceCode = "NONE" })).GetProperty("items").EnumerateArray());

            await Call("FailureMode", "Delete", new { id = Id(mode) });
            // Deleting the mode also removes its device links.
            Assert.Empty(await LinksAsync(Id(mode)));
        }

        [Fact]
        public async Task A_mode_code_is_unique_per_owner_and_changes_need_the_permission()
        {
            var owner = Guid.NewGuid();
            // The owner here is a bare GUID with FailureObject.空间, and the link's DeviceId is
            // expected to be that GUID itself.
            object Input(string code) => new { input = new { Name = "泄漏", Code = code, FailureObject = FailureObject.空间, FailureObjectId = owner } };
            var mode = await Call("FailureMode", "Create", Input("FM01"));
            Assert.Equal(owner, Assert.Single(await LinksAsync(Id(mode))).DeviceId);
            // Same code, different owner: accepted, because uniqueness is checked per owner.
            await Call("FailureMode", "Create", new { input = new { Name = "泄漏", Code = "FM01", FailureObject = FailureObject.空间, FailureObjectId = Guid.NewGuid() } });

            // The duplicate code on the same owner is refused with 403 Forbidden, and the body
            // contains the "编码已存在" message.
            var refused = await _host.PostAsync("FailureMode", "Create", Input("FM01"));
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Contains("编码已存在", await refused.Content.ReadAsStringAsync());
            var second = await Call("FailureMode", "Create", Input("FM02"));
            // An update that would change another mode's code to an existing one is refused in the
            // same way.
            Assert.Equal(HttpStatusCode.Forbidden, (await _host.PostAsync("FailureMode", "Update", new { id = Id(second), input = new { Code = "FM01", FailureObject = FailureObject.空间, FailureObjectId = owner } })).StatusCode);
            // The delete is sent as the fixture's unprivileged user, so this 403 comes from the
            // missing permission and not from the data.
            Assert.Equal(HttpStatusCode.Forbidden, (await _host.PostAsync("FailureMode", "Delete", new { id = Id(second) }, DeviceManagementHostFactory.UnprivilegedUserId)).StatusCode);
        }

        [Fact]
        public async Task Copied_modes_bring_their_reasons_and_measures_and_get_the_device_links_of_the_product_node()
        {
            var (node, asset) = await NodeWithAssetAsync("FAN-1");
            var template = Guid.NewGuid();
            // The mode is owned by a template id that exists nowhere else. Only the copy, once it
            // is on the real node, can reach a device.
            var mode = await Call("FailureMode", "Create", new { input = new { Name = "过热", Code = "FM09", FailureObject = FailureObject.ProductTreeTemplate, FailureObjectId = template } });
            await Call("FailureReason", "Create", new { input = new { FailureModeId = Id(mode), Reason = "散热差", Code = "R1", FailureReasonMeasureDto = new[] { new { Description = "清灰", FileInfos = Files("t1") } } } });

            // CopyAsync takes the owner kinds as enum names and the owner ids as strings, with
            // source first and target second.
            await _host.InProcessAsync(sp => sp.GetRequiredService<IFailureModeManager>()
                .CopyAsync(nameof(FailureObject.ProductTreeTemplate), template.ToString(), nameof(FailureObject.ProductTree), node.ToString()));

            var copy = Assert.Single((await Call("FailureMode", "GetListByDevice", new { deviceCode = "FAN-1" })).GetProperty("items").EnumerateArray());
            // The measure is read back through the copied reason's own id, which shows that the
            // reason, its measure and its file token were copied along with the mode.
            var measure = (await Call("FailureReason", "Get", new { id = Id(copy.GetProperty("reasons")[0]) })).GetProperty("failureReasonMeasures")[0];
            Assert.Equal("清灰", measure.GetProperty("description").GetString());
            Assert.Equal("t1", measure.GetProperty("files")[0].GetProperty("fileToken").GetString());
            // The copied mode gets the links of the target node's asset.
            Assert.Equal(asset, Assert.Single(await LinksAsync(Id(copy.GetProperty("failureMode")))).DeviceId);
        }

        [Fact]
        public async Task Failure_reasons_keep_their_measures_and_files()
        {
            var mode = Id(await Call("FailureMode", "Create", new { input = new { Name = "断裂", Code = "FM01", FailureObject = FailureObject.TypeInstance, FailureObjectId = Guid.NewGuid() } }));
            var reason = await Call("FailureReason", "Create", new
            {
                input = new
                {
                    FailureModeId = mode, Reason = "疲劳", Code = "R1", ReasonType = FailureReasonType.Material,
                    FailureReasonMeasureDto = new[] { new { Description = "更换", FileInfos = Files("a", "b") }, new { Description = "探伤", FileInfos = Files() } }
                }
            });
            var measures = reason.GetProperty("failureReasonMeasures");
            // Both measures are stored, including the one with no files.
            Assert.Equal(2, measures.GetArrayLength());
            var replace = measures.EnumerateArray().Single(x => x.GetProperty("description").GetString() == "更换");
            // File tokens come back in the order given, which matches the SortNum values set by
            // Files.
            Assert.Equal(new[] { "a", "b" }, replace.GetProperty("files").EnumerateArray().Select(x => x.GetProperty("fileToken").GetString()));
            var check = measures.EnumerateArray().Single(x => x.GetProperty("description").GetString() == "探伤");
            // A second reason with code "R1" under the same mode is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await _host.PostAsync("FailureReason", "Create", new { input = new { FailureModeId = mode, Reason = "x", Code = "R1" } })).StatusCode);

            await Call("FailureReason", "Update", new
            {
                id = Id(reason),
                input = new
                {
                    Reason = "疲劳断裂", Code = "R2", ReasonType = FailureReasonType.Material,
                    ReasonMeasureDtos = new object[]
                    {
                        new { Id = Id(replace).ToString(), Description = "更换新件", FileInfos = Files("c", "d") },
                        new { Id = Id(check).ToString(), IsDeleted = true },
                        new { Description = "加固", FileInfos = Files("e") }
                    }
                }
            });
            var got = await Call("FailureReason", "Get", new { id = Id(reason) });
            Assert.Equal("R2", got.GetProperty("code").GetString());
            var files = got.GetProperty("failureReasonMeasures").EnumerateArray().ToDictionary(x => x.GetProperty("description").GetString(),
                x => string.Join(",", x.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("fileToken").GetString())));
            // After the update only the edited measure (files c,d) and the new one (file e)
            // remain, and the deleted measure is gone.
            Assert.Equal(new Dictionary<string, string> { ["更换新件"] = "c,d", ["加固"] = "e" }, files);
            // GetList for reasons returns a plain array, not a paged result.
            Assert.Single((await Call("FailureReason", "GetList", new { input = new { FailureModeId = mode, Filter = "断裂" } })).EnumerateArray());

            var reasonId = Id(reason);
            await Call("FailureReason", "Delete", new { id = reasonId });
            Assert.Empty((await Call("FailureReason", "GetList", new { input = new { FailureModeId = mode } })).EnumerateArray());
            // Deleting a reason also deletes its measures, checked here at the repository level.
            Assert.Empty(await Use<IFailureReasonMeasureRepository, List<FailureReasonMeasure>>(r => r.GetListAsync(x => x.FailureReasonId == reasonId)));
        }

        /// <summary>
        /// Builds a log for device code "PUMP-9" and device name "水泵"; only the device, the order
        /// and the mode name change between calls.
        /// </summary>
        private static CreateDeviceFailureLoggingDto Log(Guid device, Guid order, string mode) => new()
        {
            DeviceId = device, DeviceName = "水泵", DeviceCode = "PUMP-9", OrderId = order, OrderTitle = "维修", OrderCode = "WO-1",
            FailureModeName = mode, Description = "异响", FailureReason = "轴承缺油", ReasonType = FailureReasonType.Method, Measure = "加油"
        };

        [Fact]
        public async Task Failure_logs_are_kept_per_device_and_order_counted_charted_and_added_to_the_library()
        {
            Guid device = Guid.NewGuid(), order = Guid.NewGuid(), node = Guid.NewGuid();
            // A local wrapper that fixes the service type to IDeviceFailureLoggingAppService, so
            // each call below only names the method.
            Task<T> Logs<T>(Func<IDeviceFailureLoggingAppService, Task<T>> action) => Use(action);
            var log = await Logs(s => s.CreateAsync(Log(device, order, "异响")));
            // A second create for the same device and order returns the same id, so logs are kept
            // one per device and order, and the later mode name replaces the earlier one.
            Assert.Equal(log.Id, (await Logs(s => s.CreateAsync(Log(device, order, "轴承异响")))).Id);
            await Logs(s => s.CreateAsync(Log(device, Guid.NewGuid(), "漏水")));
            Assert.Equal("轴承异响", (await Logs(s => s.GetAsync(device, order))).FailureModeName);
            // GetAsync returns null, not an error, when no log exists for that order.
            Assert.Null(await Logs(s => s.GetAsync(device, Guid.NewGuid())));

            // Turns the log into a library mode on the node: the name comes from FailureModeName,
            // and one reason is made from FailureReason, with the given reason code and a single
            // measure from Measure.
            var mode = await Logs(s => s.AddToFailureModeAsync(new AddToFailureModeDto { LogId = log.Id, ProductTreeId = node, FailureModeCode = "FM7", FailureReasonCode = "R7" }));
            Assert.Equal("轴承异响", mode.Name);
            var reason = Assert.Single(await Use<IFailureReasonRepository, List<FailureReason>>(r => r.GetListAsync(mode.Id, null)));
            Assert.Equal(("轴承缺油", "R7", "加油"), (reason.Reason, reason.Code, Assert.Single(reason.FailureReasonMeasures).Description));
            // Only this one log is counted under code "FM7".
            Assert.Equal(1, await Logs(s => s.GetCountOfDeviceFailureAsync(device, "FM7")));
            var page = await Logs(s => s.GetListAsync(new GetDeviceFailureLoggingInput { DeviceId = device, IsNewFailure = true, MaxResultCount = 10 }));
            // Once a log has been added to the library it no longer counts as new, so only the
            // "漏水" log is left under IsNewFailure.
            Assert.Equal("漏水", Assert.Single(page.Items).FailureModeName);
            // The two logs of the device (orders "order" and the new one) both match the device
            // code and the "水泵" filter.
            Assert.Equal(2, (await Logs(s => s.GetListAsync(new GetDeviceFailureLoggingInput { DeviceCodes = new() { "PUMP-9" }, Filter = "水泵" }))).TotalCount);

            var today = DateTime.Now;
            var chart = await Use<IDeviceFailureLoggingLookupAppService, Volo.Abp.Application.Dtos.ListResultDto<AbpExtensions.Charts.Contracts.Dataseries.Dtos.LineDto>>(
                s => s.GetFailureOrderStatusAsync(new GetDeviceFailureLoggingRequestDto { DeviceId = device, Begin = today.AddDays(-2), End = today }));
            var line = Assert.Single(chart.Items);
            Assert.Equal("工单数量", line.Name);
            Assert.Equal(new[] { "0", "0", "2" }, line.Data.Select(x => x.Value));
        }
    }
}
