/*
 * Gets maintenance work order codes by asking the code generator service for the next code under a
 * business name, passing a fixed prefix as a named parameter; the daily and plan methods differ
 * only in those two values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public class RemoteDeviceMainteabceCodeGenerator : IDeviceMainteabceCodeGenerator, ITransientDependency
    {
        /// <summary>
        /// Each method resolves the code generator from this provider when it is called, not when
        /// the class is built.
        /// </summary>
        public IAbpLazyServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Returns the generator's code unchanged; any exception from the service reaches the
        /// caller.
        /// </summary>
        public async Task<string> CreateDailyWorkOrderCodeAsync()
        {
            return await ServiceProvider.LazyGetRequiredService<ICodeGeneratorAppService>().GetNextCodeAsync(
                new GetCodeRequestDto
                {
                    BusinessName = "Coder.DailyDeviceMainteabceWorkOrderCode",
                    Parameters = new List<NameValue>()
                    {
                        new NameValue("DailyDeviceMainteabceWorkOrderPrefix", "PM04")
                    },
                }
            );
        }

        /// <summary>
        /// Sends the same request as the daily method, but with the plan business name and prefix
        /// PM01.
        /// </summary>
        public async Task<string> CreatePlanWorkOrderCodeAsync()
        {
            return await ServiceProvider.LazyGetRequiredService<ICodeGeneratorAppService>().GetNextCodeAsync(
                new GetCodeRequestDto
                {
                    BusinessName = "Coder.PlanDeviceMainteabceWorkOrderCode",
                    Parameters = new List<NameValue>()
                    {
                        new NameValue("PlanDeviceMainteabceWorkOrderPrefix", "PM01")
                    },
                }
            );
        }
    }
}
