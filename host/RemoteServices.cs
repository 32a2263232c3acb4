// Stand-in for ABP's conventional API controllers: POST /api/app/{service}/{method}, each call in a unit of work.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// Exposes each enabled application service as POST /api/app/{service}/{method}. Arguments are
    /// bound from the top-level properties of a JSON body, and known exception types are mapped to
    /// status codes.
    /// </summary>
    public static class RemoteServiceEndpoints
    {
        /// <summary>
        /// Used both to bind arguments and to write results. Web defaults give camelCase output and
        /// case-insensitive reading, IgnoreCycles writes null where an object would repeat, and
        /// relaxed escaping leaves non-ASCII text unescaped.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static void MapRemoteServices(this WebApplication app, IEnumerable<Assembly> assemblies)
        {
            // A class named ProductAppService is routed as product, matched in any letter case,
            // and a class without RemoteService counts as enabled. When two classes share a route
            // name, the first one found wins.
            var services = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && typeof(ApplicationService).IsAssignableFrom(t) && t.Name.EndsWith("AppService"))
                .Where(t => t.GetCustomAttribute<RemoteServiceAttribute>(true)?.IsEnabled ?? true)
                .GroupBy(t => t.Name[..^"AppService".Length], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            app.MapPost("/api/app/{service}/{method}", async (HttpContext http, string service, string method) =>
            {
                if (!services.TryGetValue(service, out var serviceType))
                {
                    return Error(StatusCodes.Status404NotFound, $"No service {service}.");
                }
                // An empty body is read as {}, so parameters fall back to their defaults.
                using var body = await ReadBodyAsync(http.Request);
                // Overloads are ranked by how many of their parameters the body names, then by
                // fewer parameters. Example: with the body {"filter":"a"}, GetList(filter, skip)
                // scores 1 and beats GetList(input), which scores 0.
                var candidates = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object)
                                && string.Equals(m.Name.EndsWith("Async") ? m.Name[..^"Async".Length] : m.Name, method, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(m => m.GetParameters().Count(p => Find(body.RootElement, p.Name).HasValue))
                    .ThenBy(m => m.GetParameters().Length)
                    .ToList();
                if (candidates.Count == 0)
                {
                    return Error(StatusCodes.Status404NotFound, $"No method {method} on {service}.");
                }
                var target = candidates[0];
                try
                {
                    // Authorization is checked before any argument is bound or the service is
                    // resolved.
                    await MethodAuthorization.CheckAsync(http.RequestServices, http.User, serviceType, target);
                    var arguments = target.GetParameters().Select(p => Bind(body.RootElement, p)).ToArray();
                    var instance = http.RequestServices.GetRequiredService(serviceType);
                    object result;
                    // Each call gets a new unit of work, which is completed only when the method
                    // returns normally; a call that throws leaves the unit uncompleted and its
                    // changes uncommitted.
                    using (var uow = http.RequestServices.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
                    {
                        result = await InvokeAsync(instance, target, arguments);
                        await uow.CompleteAsync();
                    }
                    // Null becomes 204 No Content, and so do void and plain Task methods.
                    return result == null ? Results.NoContent() : Results.Json(result, JsonOptions);
                }
                catch (AbpAuthorizationException e)
                {
                    // A caller who is not signed in gets 401; a signed-in caller without the
                    // permission gets 403.
                    return Error(e.IsSignedIn ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized, e.Message);
                }
                catch (Exception e) when (e is IBusinessException || e is IUserFriendlyException)
                {
                    // Business and user-friendly errors are returned as 403 with their message;
                    // other exception types are not caught here.
                    return Error(StatusCodes.Status403Forbidden, e.Message);
                }
                catch (EntityNotFoundException e)
                {
                    return Error(StatusCodes.Status404NotFound, e.Message);
                }
                catch (JsonException e)
                {
                    return Error(StatusCodes.Status400BadRequest, e.Message);
                }
            });
        }

        /// <summary>
        /// Every error body has the shape {"error":{"message":...}}.
        /// </summary>
        private static IResult Error(int status, string message)
            => Results.Json(new { error = new { message } }, JsonOptions, statusCode: status);

        private static async Task<JsonDocument> ReadBodyAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }

        /// <summary>
        /// Looks only at top-level properties, matching the name in any letter case and taking the
        /// first match. A body that is not an object, such as an array, gives null for every name.
        /// </summary>
        private static JsonElement? Find(JsonElement body, string name)
        {
            if (body.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (var property in body.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Values come from the body first, then from the declared default, then default(T) for
        /// value types, else null. A missing int gives 0 and a missing Guid? gives null. A JSON
        /// value of the wrong type throws JsonException, which the endpoint turns into 400.
        /// </summary>
        private static object Bind(JsonElement body, ParameterInfo parameter)
        {
            var value = Find(body, parameter.Name);
            if (value.HasValue)
            {
                return value.Value.Deserialize(parameter.ParameterType, JsonOptions);
            }
            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        private static async Task<object> InvokeAsync(object instance, MethodInfo method, object[] arguments)
        {
            object returned;
            try
            {
                returned = method.Invoke(instance, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Invoke wraps whatever the method throws. Rethrowing the inner exception with its
                // original stack lets the endpoint's catch clauses see its real type.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            if (returned is Task task)
            {
                await task;
                var resultProperty = task.GetType().GetProperty("Result");
                // Result is read only when the declared return type is Task<T>, because the
                // runtime object behind a plain Task can itself be generic and carry a Result
                // property.
                return method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
            }
            return returned;
        }
    }
}
