namespace Jalrinix.DeviceManagement.Audits;

/// <summary>审批类型</summary>
public enum AuditEntityType
{
}
