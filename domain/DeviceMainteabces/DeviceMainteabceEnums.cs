namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public enum DeviceMainteabceType
    {
        Daily = 0,
        NonPlan = 1,
        Plan = 2,
        Group = 3,
        OnSiteRecord = 4,
        工单 = 5
    }

    /// <summary>工单状态; the Chinese names of the sign-off workflow alias the English ones where they mean the same.</summary>
    public enum WorkOrderState
    {
        Doing = 0,
        Finished = 1,
        Execute = 2,
        WaitSend = 3,
        待下发 = WaitSend,
        WaitReceive = 4,
        WaitStart = 5,
        待执行 = WaitStart,
        Submitted = 6,
        核签中 = Submitted,
        Completed = 7,
        Skipped = 8,
        ToBeCompleted = 9,
        关工单中 = ToBeCompleted,
        Waiting = 10,
        AuditAccessed = 11,
        AuditRejected = 12,
        Confirmed = 13,
        已签发 = Confirmed,
        Unreleased = 14,
        待计划 = Unreleased,
        InProgress = 15,
        执行中 = InProgress,
        执行未签发 = 16,
        核签未签发 = 17,
        关工单未签发 = 18
    }

    /// <summary>Same values as the work list's ResultState: results are converted by number.</summary>
    public enum WorkOrderResultState
    {
        None = 0,
        Normal = 1,
        Abnormal = 2
    }
}

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Sops
{
    // Only imported by src (WorkLists/RemoteWorkListProvider.cs).
    public static class SopsNamespace
    {
    }
}
