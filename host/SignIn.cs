// Stand-in for the sign-in server: the caller is named by request headers, the granted permissions come from configuration.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// Builds the request user from the X-User-Id, X-User-Name and X-Tenant-Id headers and sets
    /// ABP's current user and tenant for the rest of the pipeline.
    /// </summary>
    public class HeaderSignInMiddleware
    {
        public const string PermissionClaimType = "Permission";
        private readonly RequestDelegate _next;

        public HeaderSignInMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, IConfiguration configuration, ICurrentTenant currentTenant)
        {
            // The tenant header is read even without a user; a missing or unparsable value gives a
            // null tenant.
            var tenantId = Guid.TryParse(context.Request.Headers["X-Tenant-Id"], out var tenant) ? tenant : (Guid?)null;
            // Without a parsable user id, context.User is left as it was and no permission claims
            // are added.
            if (Guid.TryParse(context.Request.Headers["X-User-Id"], out var userId))
            {
                var userName = context.Request.Headers["X-User-Name"].FirstOrDefault() ?? userId.ToString();
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                    new Claim(ClaimTypes.Name, userName),
                    new Claim(ClaimTypes.GivenName, userName)
                };
                if (tenantId.HasValue)
                {
                    claims.Add(new Claim("tenantid", tenantId.ToString()));
                }
                // A per-user entry replaces the default rather than adding to it. Example:
                // "Products.Create, Risk.*" yields two permission claims, Products.Create and
                // Risk.*, with blanks trimmed.
                var granted = configuration[$"Permissions:Users:{userId}"] ?? configuration["Permissions:Default"] ?? string.Empty;
                claims.AddRange(granted.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(p => new Claim(PermissionClaimType, p)));
                // Giving an authentication type marks the identity as authenticated, which
                // RequireAuthenticatedUser needs.
                context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Header"));
            }
            // Both changes are undone when the using blocks end, after the rest of the pipeline
            // returns.
            using (CurrentUser.Change(context.User))
            using (currentTenant.Change(tenantId))
            {
                await _next(context);
            }
        }
    }

    /// <summary>A policy name is a permission name: the caller must hold that permission, or a grant "Group.*" above it.</summary>
    public class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options)
        {
        }

        /// <summary>
        /// Policies registered by name win; any other name gets a policy built on each call.
        /// Example: the claim Products.* is cut to Products., so it grants Products.Create and
        /// Products.Edit.Own but not Products itself, and a lone * grants nothing.
        /// </summary>
        public override async Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
            => await base.GetPolicyAsync(policyName)
               ?? new AuthorizationPolicyBuilder().RequireAuthenticatedUser()
                   .RequireAssertion(context => context.User.FindAll(HeaderSignInMiddleware.PermissionClaimType)
                       .Any(c => c.Value == policyName || c.Value.EndsWith(".*") && policyName.StartsWith(c.Value[..^1])))
                   .Build();
    }
}
