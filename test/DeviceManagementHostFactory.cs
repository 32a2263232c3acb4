/*
 * Starts the application's real host in-process for integration tests. It points the host at a
 * SQLite file unique to each factory instance and switches off background job execution and
 * workers, so due jobs run only through RunJobsAsync. Tests reach the app in two ways. Over HTTP,
 * CreateCaller stamps the acting user and tenant into request headers, and CallAsync turns
 * non-success responses into exceptions and parses JSON bodies. In-process, InProcessAsync builds
 * a principal from the configured permission list and runs the action inside its own scope, tenant
 * change and unit of work. Dispose stops the host before clearing SQLite pools and deleting the
 * file.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement
{
    /// <summary>The real host, in-process, on a fresh SQLite database; jobs and workers run only when a test says so.</summary>
    public class DeviceManagementHostFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Fixed ids that serve as the default acting tenant and user; UnprivilegedUserId is the
        /// one given an empty permission list in ConfigureWebHost.
        /// </summary>
        public static readonly Guid TenantId = Guid.Parse("8a6f3c52-1d0e-4f55-9d63-0c2b7c1e9a01");
        public static readonly Guid UserId = Guid.Parse("3c1e2f70-5b6a-4a8e-8f1d-6e0d2b9c4a02");
        public static readonly Guid UnprivilegedUserId = Guid.Parse("5d2a7b81-9c3f-4e61-a7b0-1f4e3d5c6b03");

        /// <summary>
        /// A fresh Guid per factory instance gives each test class fixture its own database file,
        /// so data never carries over between fixtures.
        /// </summary>
        private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"device-management-{Guid.NewGuid():N}.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Settings applied to the host before it starts. The empty value for the unprivileged
            // user matters: InProcessAsync falls back to Permissions:Default only when the
            // per-user key is null, so an empty string yields no permission claims at all.
            builder.UseSetting("ConnectionStrings:Default", $"Data Source={_databasePath}");
            builder.UseSetting("BackgroundJobs:IsJobExecutionEnabled", "false");
            builder.UseSetting("BackgroundWorkers:IsEnabled", "false");
            builder.UseSetting($"Permissions:Users:{UnprivilegedUserId}", "");
        }

        public HttpClient CreateCaller(Guid? userId = null, Guid? tenantId = null)
        {
            // Every request from this client carries the user and tenant ids as headers,
            // defaulting to UserId and TenantId.
            var client = CreateClient();
            client.DefaultRequestHeaders.Add("X-User-Id", (userId ?? UserId).ToString());
            client.DefaultRequestHeaders.Add("X-Tenant-Id", (tenantId ?? TenantId).ToString());
            return client;
        }

        /// <summary>POST /api/app/{service}/{method} with one body property per parameter.</summary>
        public async Task<HttpResponseMessage> PostAsync(string service, string method, object body, Guid? userId = null)
            => await CreateCaller(userId).PostAsJsonAsync($"/api/app/{service}/{method}", body ?? new { });

        public async Task<T> CallAsync<T>(string service, string method, object body = null, Guid? userId = null)
        {
            // A non-success status throws HttpRequestException naming service, method, status code
            // and body. An empty body returns default(T). Anything else is parsed with web
            // defaults (camelCase, case-insensitive), which is why tests read properties such as
            // "id" and "totalCount".
            var response = await PostAsync(service, method, body, userId);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{service}/{method}: {(int)response.StatusCode} {text}");
            }
            return string.IsNullOrEmpty(text) ? default : JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        /// <summary>Runs the action in-process, as the test tenant and user (with the user's granted permissions), in a scope and unit of work of its own.</summary>
        public async Task<T> InProcessAsync<T>(Func<IServiceProvider, Task<T>> action, Guid? userId = null)
        {
            using var scope = Services.CreateScope();
            var id = (userId ?? UserId).ToString();
            // The permission list is looked up per user first, then from Permissions:Default, and
            // read as comma-separated names with empty entries dropped.
            var granted = Services.GetRequiredService<IConfiguration>()[$"Permissions:Users:{id}"] ?? Services.GetRequiredService<IConfiguration>()["Permissions:Default"];
            // The principal carries one permission claim per granted name plus the NameIdentifier;
            // disposing it at the end of the method undoes the change.
            using var user = CurrentUser.Change(new ClaimsPrincipal(new ClaimsIdentity(granted.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new Claim(HeaderSignInMiddleware.PermissionClaimType, p)).Append(new Claim(ClaimTypes.NameIdentifier, id)), "Test")));
            // The tenant switch and a requiresNew unit of work are tied to this scope. The
            // action's writes are committed by CompleteAsync. If the action throws, CompleteAsync
            // is never reached and the unit of work is disposed without completing.
            using var tenant = scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(TenantId);
            using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
            var result = await action(scope.ServiceProvider);
            await uow.CompleteAsync();
            return result;
        }

        /// <summary>
        /// Adapter for actions without a result: wraps them to return null through the generic
        /// overload.
        /// </summary>
        public Task InProcessAsync(Func<IServiceProvider, Task> action, Guid? userId = null)
            => InProcessAsync<object>(async sp => { await action(sp); return null; }, userId);

        /// <summary>Runs the background jobs due within the given time.</summary>
        public Task<int> RunJobsAsync(TimeSpan? ahead = null)
            => Services.GetRequiredService<BackgroundJobRunner>().RunDueJobsAsync(ahead);

        protected override void Dispose(bool disposing)
        {
            // The host is disposed first so it releases its connections; ClearAllPools then closes
            // pooled SQLite connections that would otherwise keep the file open and make
            // File.Delete fail.
            base.Dispose(disposing);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(_databasePath);
        }
    }
}
