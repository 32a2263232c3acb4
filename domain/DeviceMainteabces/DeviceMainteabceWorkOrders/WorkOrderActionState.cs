/*
 * Marks a work order action as ordinary or administrator modify-and-finish.
 */
namespace Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabceWorkOrders
{
    public enum WorkOrderActionState
    {
        Normal = 0,
        AdminModifyAndFinish = 1
    }
}
