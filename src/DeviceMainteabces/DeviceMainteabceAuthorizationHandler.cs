/*
 * Authorizes operations on a maintenance order for ASP.NET Core's resource-based authorization.
 * For the SendOrder and ExecuteConfirm operations on an order with an organization unit, it looks
 * up the current user's organization units through the user app service and fails unless one of
 * them matches the order's unit. Every other operation or order is granted.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{

    /// <summary>
    /// 设备维护单授权处理器
    /// 处理设备维护单资源的授权操作
    /// </summary>
    public class DeviceMainteabceAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement,
    DeviceMainteabce>
    {
        /// <summary>
        /// Used only to look up the calling user's organization units during the department check.
        /// </summary>
        private readonly DataPipeline.Application.Contracts.Users.IHdUserAppService _userAppService;
        public DeviceMainteabceAuthorizationHandler(DataPipeline.Application.Contracts.Users.IHdUserAppService hdUserAppService)
        {
            _userAppService = hdUserAppService;
        }
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
        OperationAuthorizationRequirement requirement,
        DeviceMainteabce resource)
        {
            //发送工单、执行确认权限处理
            if (requirement.Name == DeviceMainteabceOperations.SendOrder.Name
            || requirement.Name == DeviceMainteabceOperations.ExecuteConfirm.Name)
            {
                // Orders without an organization unit skip the department check and fall through
                // to success.
                if (resource.OrganizationUnitId.HasValue)
                {
                    //获取当前用户并核对部门权限
                    var userId = context.User.FindUserId();
                    if (!userId.HasValue)
                    {
                        // Fail marks the requirement as failed, so another handler's Succeed
                        // cannot grant it.
                        context.Fail();
                        return;
                    }
                    var userDepts = await _userAppService.GetOrganizationUnitsAsync(userId.Value, false);
                    if (!userDepts.Any())
                    {
                        context.Fail();
                        return;
                    }
                    // With order unit 5, user units {3, 5} pass and {3} fails.
                    if (!userDepts.Select(x => x.Id).Contains(resource.OrganizationUnitId.Value))
                    {
                        context.Fail();
                        return;
                    }
                }
            }
            // Operations other than the two above reach this line directly, so they always succeed
            // here.
            context.Succeed(requirement);
        }

    }

    /// <summary>
    /// 定义设备维护单相关操作
    /// </summary>
    public static class DeviceMainteabceOperations
    {
        /// <summary>
        /// The handler matches operations by Name, so any requirement named "SendOrder" gets the
        /// department check.
        /// </summary>
        public static OperationAuthorizationRequirement SendOrder = new OperationAuthorizationRequirement
        {
            Name = "SendOrder"
        };

        public static OperationAuthorizationRequirement ExecuteConfirm = new OperationAuthorizationRequirement
        {
            Name = "ExecuteConfirm"
        };
    }
}
