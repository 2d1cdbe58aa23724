using BriroNor.Core.Ltp;
using BriroNor.Core.Messaging;

namespace BriroNor.Core.Writer;

/// <summary>In-memory message content. This is the writer's ergonomic input.</summary>
public sealed class MessageContent
{
    public PropertyBag Properties { get; } = new PropertyBag();
    /// <summary>
    /// Each recipient is its own property bag, kept in list order.
    /// </summary>
    public List<PropertyBag> Recipients { get; } = new List<PropertyBag>();
    public List<AttachmentContent> Attachments { get; } = new List<AttachmentContent>();
    /// <summary>
    /// Keyed by property set plus id or name, so setting the same named property twice keeps only
    /// the last value.
    /// </summary>
    public Dictionary<NamedProperty, PropValue> Named { get; } = new Dictionary<NamedProperty, PropValue>();

    /// <summary>Register and set a named property identified by a numeric id.</summary>
    public void SetNamed(Guid propertySet, uint lid, PropValue value) => Named[new NamedProperty(propertySet, Lid: lid, Name: null)] = value;
    /// <summary>Register and set a string-named property.</summary>
    public void SetNamed(Guid propertySet, string name, PropValue value) => Named[new NamedProperty(propertySet, Lid: null, Name: name)] = value;
}

/// <summary>Attachment content; embedded messages and object data supported.</summary>
public sealed class AttachmentContent
{
    public PropertyBag Properties { get; } = new PropertyBag();
    /// <summary>
    /// EmbeddedMessage and ObjectData are independent settable slots; nothing here stops both being
    /// set or both left null.
    /// </summary>
    public MessageContent? EmbeddedMessage { get; set; }
    public byte[]? ObjectData { get; set; }
}
