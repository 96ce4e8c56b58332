/// <summary>
/// Holds one process-wide flag as a static, unsynchronized, settable property.
/// </summary>
public static class GlobalVariables
{
    public static bool BackendInactive { get; set; }
}
