/*
 * Value types that pair with a 16-bit property id to form a full property tag.
 */
namespace BriroNor.Core.Ltp;

/// <summary>Property value types (wPropType). The multivalue types are <c>0x1000 | base</c>.</summary>
public enum PropType : ushort
{
    Unspecified = 0x0000, Null = 0x0001, Int16 = 0x0002, Int32 = 0x0003, Float = 0x0004,
    Double = 0x0005, Currency = 0x0006, AppTime = 0x0007, Error = 0x000A, Boolean = 0x000B,
    Object = 0x000D, Int64 = 0x0014, String8 = 0x001E, String = 0x001F, SysTime = 0x0040,
    Guid = 0x0048, ServerId = 0x00FB, Restriction = 0x00FD, RuleAction = 0x00FE, Binary = 0x0102,
    /// <summary>
    /// For example, MultiString 0x101F is 0x1000 | String 0x001F. Boolean, Error, Object and other
    /// bases have no multivalue member in this enum.
    /// </summary>
    MultiInt16 = 0x1002, MultiInt32 = 0x1003, MultiFloat = 0x1004, MultiDouble = 0x1005,
    MultiCurrency = 0x1006, MultiAppTime = 0x1007, MultiInt64 = 0x1014, MultiString8 = 0x101E,
    MultiString = 0x101F, MultiSysTime = 0x1040, MultiGuid = 0x1048, MultiBinary = 0x1102,
}
