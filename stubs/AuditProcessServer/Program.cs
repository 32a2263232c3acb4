// Stand-in for the outside approval-process server: a PUT to /api/processes/start starts a new process and answers it.
using System.Text.Json;

namespace AuditProcessServer
{
    public static class AuditProcessServerProgram
    {
        private static int _count;

        public static async Task Main(string[] args) => await Create(args).RunAsync();

        /// <summary>The server on --urls (default http://127.0.0.1:5190).</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5190");
            var app = builder.Build();
            app.MapPut("/api/processes/start", (JsonElement request) => new
            {
                id = Guid.NewGuid().ToString(),
                code = "SP" + Interlocked.Increment(ref _count).ToString("D6"),
                startTime = DateTime.Now,
                businessKey = request.GetProperty("businessKey").GetString(),
                endTime = (string)null,
                ended = false
            });
            return app;
        }
    }
}
