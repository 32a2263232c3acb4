namespace Jalrinix.DeviceManagement.Audits
{
    /// <summary>审核状态; the approval names of the different callers share one "passed" value.</summary>
    public enum AuditState
    {
        None = 0,
        Wait = 1,
        Auditing = 2,
        Checking = Auditing,
        Accessed = 3,
        Approve = Accessed,
        Approved = Accessed,
        Audited = Accessed,
        AuditAccessed = Accessed,
        Released = 4,
        WaitEdit = 5,
        WaitExecute = 6
    }
}
