namespace Jalrinix.DeviceManagement.CodeGenerator
{
    /// <summary>Codes from the numbering service: one sequence per business name and prefix.</summary>
    public interface IDeviceManagementCodeGenerator
    {
        Task<string> CreateDailyWorkOrderCodeAsync();
        Task<string> CreatePlanWorkOrderCodeAsync();
        Task<string> CreateFaultEvaluationMeasureCodeAsync(string prefix);
    }
}
