namespace BriroNor.Core.Writer;

/// <summary>The property sets of the Outlook item named properties (MS-OXPROPS 1.3.2).
/// PS_MAPI and PS_PUBLIC_STRINGS are <see cref="Messaging.NamedPropertyMap"/>'s.</summary>
public static class PropertySets
{
    public static readonly Guid Appointment = new("00062002-0000-0000-C000-000000000046");
    public static readonly Guid Task = new("00062003-0000-0000-C000-000000000046");
    public static readonly Guid Address = new("00062004-0000-0000-C000-000000000046");
    public static readonly Guid Common = new("00062008-0000-0000-C000-000000000046");
    public static readonly Guid Note = new("0006200E-0000-0000-C000-000000000046");
}
