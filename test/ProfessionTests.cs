/*
 * Checks the Profession service's create, paged and filtered list, rename and delete, and the
 * refusal of a caller without permission, all through the shared host fixture.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    public class ProfessionTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public ProfessionTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        [Fact]
        public async Task Trades_are_created_listed_renamed_and_deleted()
        {
            var welder = await _host.CallAsync<JsonElement>("Profession", "Create", new { input = new { Name = "焊工" } });
            await _host.CallAsync<JsonElement>("Profession", "Create", new { input = new { Name = "电工" } });
            await _host.CallAsync<JsonElement>("Profession", "Create", new { input = new { Name = "维修电工" } });
            var id = welder.GetProperty("id").GetGuid();

            // The filter 电工 matches both 电工 and 维修电工, so totalCount is 2. Skipping one and taking
            // one returns 维修电工, the second match in the service's order.
            var page = await _host.CallAsync<JsonElement>("Profession", "GetList", new { input = new { Filter = "电工", SkipCount = 1, MaxResultCount = 1 } });
            Assert.Equal(2, page.GetProperty("totalCount").GetInt64());
            Assert.Equal("维修电工", page.GetProperty("items")[0].GetProperty("name").GetString());

            // Update takes the id beside the input, and Get then reads back the new name.
            await _host.CallAsync<JsonElement>("Profession", "Update", new { id, input = new { Name = "电焊工" } });
            var renamed = await _host.CallAsync<JsonElement>("Profession", "Get", new { id });
            Assert.Equal("电焊工", renamed.GetProperty("name").GetString());

            await _host.CallAsync<JsonElement>("Profession", "Delete", new { id });
            // After Delete, Get answers 404 Not Found.
            var response = await _host.PostAsync("Profession", "Get", new { id });
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task A_caller_without_the_permission_is_refused()
        {
            // The caller id is the last PostAsync argument; this user is expected to lack the
            // create permission.
            var response = await _host.PostAsync("Profession", "Create", new { input = new { Name = "钳工" } }, DeviceManagementHostFactory.UnprivilegedUserId);

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
    }
}
