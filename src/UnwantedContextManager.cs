using eldaTor.Models;

/// <summary>
/// Process-wide state: only one class and pair at a time, either may be null.
/// </summary>
public static class UnwantedContextManager
{
    // Current class and unwanted pair being managed
    public static CreatedClasses? CurrentClass { get; set; }
    public static UnwantedPair? CurrentGroup { get; set; }
}
