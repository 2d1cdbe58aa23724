namespace BriroNor.Core.Licensing;

/// <summary>What the app may do right now. Deliberately not a bool: the demo is a real
/// build with a hard ceiling, so every caller has to make an explicit choice about it.</summary>
public sealed class LicenseStatus
{
    /// <summary>Items copied per folder in the demo. Enough for a buyer to see the tool
    /// work on their file, nowhere near enough to use it for real.</summary>
    public const int DemoItemsPerFolder = 25;

    public bool IsLicensed { get; init; }
    public LicenseInfo? Info { get; init; }
    public string? Error { get; init; }
    /// <summary>True when a key is stored but this PC has no activation for it yet.
    /// Distinct from <see cref="Error"/> so the UI can say what to expect instead of
    /// just "invalid".</summary>
    public bool NeedsActivation { get; init; }

    /// <summary>
    /// A licensed status with no Info still counts as Demo for edition checks.
    /// </summary>
    public LicenseEdition Edition => IsLicensed && Info is not null ? Info.Edition : LicenseEdition.Demo;

    /// <summary>Null = unlimited.</summary>
    public int? ItemLimitPerFolder => IsLicensed ? null : DemoItemsPerFolder;

    /// <summary>
    /// Demo is one shared instance; because its properties are init-only, callers cannot change it.
    /// </summary>
    public static readonly LicenseStatus Demo = new() { IsLicensed = false };
}
