/*
 * Sixteen-bit MAPI property ids, carrying no type. A full property tag puts the id in the high 16
 * bits and a PropType value in the low 16, so Subject 0x0037 read as String 0x001F is tag
 * 0x0037001F. The constants are grouped loosely by id range: message envelope, sender and display
 * summaries, body and internet headers, common object properties, store and folder fields,
 * attachments, recipients, and PST-internal ids.
 */
namespace BriroNor.Core.Messaging;

/// <summary>Canonical property identifiers (MS-OXPROPS).</summary>
public static class PropIds
{
    public const ushort Importance = 0x0017;
    public const ushort MessageClass = 0x001A;
    public const ushort Priority = 0x0026;
    public const ushort Sensitivity = 0x0036;
    public const ushort Subject = 0x0037;
    public const ushort ClientSubmitTime = 0x0039;
    public const ushort SubjectPrefix = 0x003D;
    public const ushort SentRepresentingSearchKey = 0x003B;
    public const ushort ReceivedByEntryId = 0x003F;
    public const ushort ReceivedByName = 0x0040;
    /// <summary>
    /// The SentRepresenting group describes the mailbox a message was sent on behalf of, and the
    /// Sender group at 0x0C19–0x0C1F describes the account that actually sent it. The two agree
    /// when no delegate was involved.
    /// </summary>
    public const ushort SentRepresentingEntryId = 0x0041;
    public const ushort SentRepresentingName = 0x0042;
    public const ushort ReplyRecipientEntries = 0x004F;
    public const ushort ReplyRecipientNames = 0x0050;
    public const ushort MessageToMe = 0x0057;
    public const ushort MessageCcMe = 0x0058;
    public const ushort SentRepresentingAddressType = 0x0064;
    public const ushort SentRepresentingEmailAddress = 0x0065;
    public const ushort ConversationTopic = 0x0070;
    public const ushort ConversationIndex = 0x0071;
    public const ushort ReceivedByAddressType = 0x0075;
    public const ushort ReceivedByEmailAddress = 0x0076;
    public const ushort TransportMessageHeaders = 0x007D;

    public const ushort RecipientType = 0x0C15;      // 1==To, 2==Cc, 3==Bcc
    public const ushort SenderEntryId = 0x0C19;
    public const ushort SenderName = 0x0C1A;
    public const ushort SenderSearchKey = 0x0C1D;
    public const ushort SenderAddressType = 0x0C1E;
    public const ushort SenderEmailAddress = 0x0C1F;
    /// <summary>
    /// These three are summary strings built from the recipient table. They repeat the names in it
    /// and do not replace its rows.
    /// </summary>
    public const ushort DisplayBcc = 0x0E02;
    public const ushort DisplayCc = 0x0E03;
    public const ushort DisplayTo = 0x0E04;
    public const ushort MessageDeliveryTime = 0x0E06;
    /// <summary>
    /// Inside PropIds this constant hides the MessageFlags enum, so code in this class must qualify
    /// the enum to reach it. The property's value is a combination of that enum's bits.
    /// </summary>
    public const ushort MessageFlags = 0x0E07;
    public const ushort MessageSize = 0x0E08;
    public const ushort ParentEntryId = 0x0E09;
    public const ushort Responsibility = 0x0E0F;
    public const ushort MessageStatus = 0x0E17;
    public const ushort AttachSize = 0x0E20;
    public const ushort ReplItemId = 0x0E30;
    public const ushort ReplChangeNum = 0x0E33;
    public const ushort ReplVersionHistory = 0x0E34;
    public const ushort ReplFlags = 0x0E38;
    public const ushort ReplCopiedFromVersionHistory = 0x0E3C;
    public const ushort ReplCopiedFromItemId = 0x0E3D;
    public const ushort HasAttachments = 0x0E1B;
    public const ushort NormalizedSubject = 0x0E1D;
    public const ushort RtfInSync = 0x0E1F;

    public const ushort RecordKey = 0x0FF9;
    public const ushort ObjectType = 0x0FFE;
    public const ushort EntryId = 0x0FFF;
    /// <summary>
    /// NativeBody records which of the body forms, plain Body, RtfCompressed or Html, was the
    /// original. The other forms may be derived from it.
    /// </summary>
    public const ushort Body = 0x1000;
    public const ushort RtfCompressed = 0x1009;
    public const ushort Html = 0x1013;
    public const ushort NativeBody = 0x1016;
    public const ushort InternetMessageId = 0x1035;
    public const ushort InternetReferences = 0x1039;
    public const ushort InReplyToId = 0x1042;
    public const ushort ItemTemporaryFlags = 0x1097;

    public const ushort DisplayName = 0x3001;
    public const ushort AddressType = 0x3002;
    public const ushort EmailAddress = 0x3003;
    public const ushort Comment = 0x3004;
    public const ushort CreationTime = 0x3007;
    public const ushort LastModificationTime = 0x3008;
    public const ushort SearchKey = 0x300B;

    public const ushort ValidFolderMask = 0x35DF;
    /// <summary>
    /// StoreLayout passes IpmSubtreeEntryId and IpmWastebasketEntryId to StoreFolderNid. It trusts
    /// the resulting nid only when the NBT holds that node, and otherwise falls back to scanning
    /// folder names.
    /// </summary>
    public const ushort IpmSubtreeEntryId = 0x35E0;
    public const ushort IpmOutboxEntryId = 0x35E2;
    public const ushort IpmWastebasketEntryId = 0x35E3;
    public const ushort IpmSentMailEntryId = 0x35E4;
    public const ushort ViewsEntryId = 0x35E5;
    public const ushort CommonViewsEntryId = 0x35E6;
    public const ushort FinderEntryId = 0x35E7;

    /// <summary>The default folders of the other item kinds, recorded on the root folder.</summary>
    public const ushort IpmAppointmentEntryId = 0x36D0;
    public const ushort IpmContactEntryId = 0x36D1;
    public const ushort IpmJournalEntryId = 0x36D2;
    public const ushort IpmNoteEntryId = 0x36D3;
    public const ushort IpmTaskEntryId = 0x36D4;

    public const ushort ContainerFlags = 0x3600;
    public const ushort FolderType = 0x3601;
    public const ushort ContentCount = 0x3602;
    public const ushort ContentUnreadCount = 0x3603;
    public const ushort Subfolders = 0x360A;
    public const ushort ContainerClass = 0x3613;

    public const ushort AttachDataBinary = 0x3701;
    public const ushort AttachEncoding = 0x3702;
    public const ushort AttachExtension = 0x3703;
    public const ushort AttachFilename = 0x3704;
    /// <summary>
    /// This constant also hides the AttachMethod enum within this class. Its value is one of that
    /// enum's members, for example 5 for an embedded message.
    /// </summary>
    public const ushort AttachMethod = 0x3705;
    public const ushort AttachLongFilename = 0x3707;
    public const ushort RenderingPosition = 0x370B;
    public const ushort AttachMimeTag = 0x370E;
    public const ushort AttachContentId = 0x3712;
    public const ushort AttachFlags = 0x3714;
    public const ushort AttachmentHidden = 0x7FFE;

    public const ushort DisplayType = 0x3900;
    public const ushort SevenBitDisplayName = 0x39FF;
    /// <summary>
    /// EmailAddress is in whatever form AddressType names. SmtpAddress and the two 0x5D0x ids hold
    /// the plain SMTP form when it is present.
    /// </summary>
    public const ushort SmtpAddress = 0x39FE;
    public const ushort SenderSmtpAddress = 0x5D01;
    public const ushort SentRepresentingSmtpAddress = 0x5D02;

    public const ushort SendRichInfo = 0x3A40;
    public const ushort InternetCodepage = 0x3FDE;
    public const ushort MessageCodepage = 0x3FFD;
    public const ushort MessageLocaleId = 0x3FF1;
    public const ushort CreatorName = 0x3FF8;
    public const ushort SecureSubmitFlags = 0x65C6;

    // PST-specific
    public const ushort PstBestBodyProptag = 0x661D;
    public const ushort PstHiddenCount = 0x6635;
    public const ushort PstHiddenUnread = 0x6636;
    public const ushort PstIpmSubtreeDescendant = 0x6705;
    public const ushort PstSubTreeContainer = 0x6772;
    /// <summary>
    /// LtpParentNid, LtpRowId and LtpRowVer are columns of the PST's own tables. They tie each
    /// table row to its node.
    /// </summary>
    public const ushort LtpParentNid = 0x67F1;
    public const ushort LtpRowId = 0x67F2;
    public const ushort LtpRowVer = 0x67F3;
    public const ushort PstPassword = 0x67FF;

    /// <summary>
    /// This shares id 0x3701 with AttachDataBinary. The two can be told apart only by the property
    /// type, Binary 0x0102 or Object 0x000D.
    /// </summary>
    public const ushort AttachDataObject = 0x3701;
}
