/*
 * Checks that posting to a service name the host does not know returns 404 Not Found. PostAsync
 * hands back the raw HTTP response, so the status code can be read.
 */
using System.Net;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    public class HostTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public HostTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        [Fact]
        public async Task A_service_that_does_not_exist_is_not_found()
        {
            var response = await _host.PostAsync("NoSuchThing", "Get", new { });

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
    }
}
