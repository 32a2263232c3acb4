/*
 * Five categories for a failure reason, numbered 0 (Human) through 4 (Environment).
 */
namespace Jalrinix.DeviceManagement.FailureModes
{
    /// <summary>人、机、料、法、环</summary>
    public enum FailureReasonType
    {
        Human,
        Machine,
        Material,
        Method,
        Environment
    }
}
