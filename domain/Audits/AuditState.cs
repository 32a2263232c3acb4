namespace Jalrinix.DeviceManagement.Audits
{
    public enum AuditState
    {
        Checking,
        Approved,
        Audited
    }
}
