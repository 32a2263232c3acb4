/*
 * Gets the next document codes for device work orders and repair evaluation measures from the
 * coder application service. Each method resolves that service from the property-injected
 * IAbpLazyServiceProvider and sends a business name with one prefix parameter. The remote service
 * returns the next code as a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;

namespace Jalrinix.DeviceManagement.CodeGenerator
{
    public class RemoteDeviceManagementCodeGenerator:IDeviceManagementCodeGenerator, ITransientDependency
    {
        public IAbpLazyServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// 编号器：每日设备维修工单编码
        /// </summary>
        public async Task<string> CreateDailyWorkOrderCodeAsync()
        {
            // Resolved on each call through the lazy provider, so the service is not needed until
            // a code is first asked for.
            var codeAppService=ServiceProvider.LazyGetRequiredService<ICodeGeneratorAppService>();

            // Daily work orders always use the fixed prefix "PM04"; changing the prefix means
            // editing this literal.
            var input = new GetCodeRequestDto
                { BusinessName = "Coder.DailyDeviceMainteabceWorkOrderCode",
                    Parameters = new List<NameValue>
                        { 
                            new NameValue("DailyDeviceMainteabceWorkOrderPrefix","PM04")
                        }
                };
            return await codeAppService.GetNextCodeAsync(input);
        }
        
        /// <summary>
        /// 编号器：计划设备维修工单编码
        /// </summary>
        public async Task<string> CreatePlanWorkOrderCodeAsync()
        {
            var codeAppService=ServiceProvider.LazyGetRequiredService<ICodeGeneratorAppService>();

            // Planned work orders use the fixed prefix "PM01" and a separate business name, so
            // they count apart from the daily codes.
            var input = new GetCodeRequestDto
                { BusinessName = "Coder.PlanDeviceMainteabceWorkOrderCode",
                    Parameters = new List<NameValue>
                        { 
                            new NameValue("PlanDeviceMainteabceWorkOrderPrefix","PM01")
                        }
                };
            return await codeAppService.GetNextCodeAsync(input);
        }

        /// <summary>
        /// 维修评估方案编码
        /// </summary>
        public async Task<string> CreateFaultEvaluationMeasureCodeAsync(string prefix)
        {
            var codeAppService=ServiceProvider.LazyGetRequiredService<ICodeGeneratorAppService>();

            // Unlike the two work-order methods, the prefix here comes from the caller and is
            // passed through unchanged.
            var input = new GetCodeRequestDto
            {
                BusinessName = "Coder.FaultEvaluationMeasureCode",
                Parameters = new List<NameValue>
                    { 
                        new NameValue("FaultEvaluationMeasureCodePrefix",prefix)
                    }
            };
            return await codeAppService.GetNextCodeAsync(input);
        }
    }
}
