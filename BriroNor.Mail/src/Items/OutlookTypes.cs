namespace BriroNor.Mail.Items;

/// <summary>The phone numbers a contact can carry; the names are shown in the preview.</summary>
public enum PhoneKind
{
    Business, Business2, Home, Home2, Mobile, BusinessFax, HomeFax, OtherFax, Pager, Assistant, Radio, Primary, Other, Car, Callback,
}

/// <summary>PidLidBusyStatus values, in their numeric order.</summary>
public enum BusyStatus { Free, Tentative, Busy, OutOfOffice, WorkingElsewhere }

public enum RecurrenceKind { Daily, Weekly, Monthly, MonthlyNth, Yearly, YearlyNth }

public enum RecurrenceEnd { Never, AfterCount, ByDate }
