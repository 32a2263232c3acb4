/*
 * Declares the inspection plan, detail and result entities, each keyed by a Guid with no fields
 * beyond the id, and one repository interface per entity.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.DeviceCheck;

/// <summary>点检计划</summary>
public class DeviceCheckPlan : Entity<Guid>
{
}

/// <summary>点检明细</summary>
public class DeviceCheckDetail : Entity<Guid>
{
}

/// <summary>点检结果</summary>
public class DeviceCheckResult : Entity<Guid>
{
}

public interface IDeviceCheckPlanRepository : IRepository<DeviceCheckPlan, Guid>
{
}

public interface IDeviceCheckDetailRepository : IRepository<DeviceCheckDetail, Guid>
{
}

public interface IDeviceCheckResultRepository : IRepository<DeviceCheckResult, Guid>
{
}
