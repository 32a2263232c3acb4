/*
 * Transfer shape for one device accessory, keyed by the Guid Id from EntityDto; Count is decimal,
 * so fractional quantities fit.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceAccessories;

public class DeviceAccessoryDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Specification { get; set; }
    public decimal Count { get; set; }
    public string Unit { get; set; }
}
