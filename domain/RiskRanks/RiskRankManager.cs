using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.RiskRanks;

/// <summary>Injected by the device reviews, which call none of its members.</summary>
public interface IRiskRankManager
{
}

public class RiskRankManager : IRiskRankManager, ITransientDependency
{
}
