namespace BriroNor.Core.Ndb;

/// <summary>The file is not a PST or OST, or a structure in it is damaged.</summary>
public sealed class PstFormatException(string message) : Exception(message);
