namespace Jalrinix.DeviceManagement.CodeSequences;

/// <summary>Device codes: prefix + date + a sequence per day, drawn from the numbering service.</summary>
public static class DeviceCodeSequence
{
    public const string BusinessName = "Coder.DeviceCode";
    public const string Prefix = "SB";
}
