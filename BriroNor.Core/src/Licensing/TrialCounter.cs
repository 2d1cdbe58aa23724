using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BriroNor.Core.Licensing;

/// <summary>The free demo allowance: this many files may be saved per machine, after
/// which the tool asks for a license.</summary>
/// <remarks>
/// The count is kept in several slots: the product's local data folder, hidden files
/// under the local and common application data roots, and on Windows a value under
/// HKEY_CURRENT_USER. The highest count read from any slot wins, so deleting one slot
/// does not reset the demo. Each record is HMAC-sealed and bound to this machine: a
/// record sealed for another machine is ignored, and one whose seal does not verify
/// counts as the whole allowance spent. The count is updated before the conversion
/// starts, so killing the process mid-save still spends the save.</remarks>
public sealed class TrialCounter
{
    /// <summary>The demo allowance.</summary>
    public const int DefaultFreeSaves = 3;

    /// <summary>
    /// A valid record has four dot-separated parts, "T1.&lt;machine
    /// tag&gt;.&lt;count&gt;.&lt;mac&gt;".
    /// </summary>
    private const string RecordPrefix = "T1.";

    private readonly string _product;
    private readonly string _machineId;
    private readonly string _machineTag;
    private readonly IReadOnlyList<ITrialSlot> _slots;
    private readonly string _lockName;

    public TrialCounter(string product, string machineId, IReadOnlyList<ITrialSlot> slots, int freeSaves = DefaultFreeSaves)
    {
        // The product is lowercased so Seal produces the same MAC however the name is cased.
        _product = product.ToLowerInvariant();
        _machineId = machineId;
        _machineTag = MachineTag(machineId);
        _slots = slots;
        // The "Local\" prefix scopes the mutex to the current session, so other sessions are not
        // serialized with this one.
        _lockName = "Local\\" + PlaceName(product, "lock-" + _machineTag);
        FreeSaves = freeSaves;
        // The constructor rewrites every slot that differs from the current seal, so slots that
        // were deleted or damaged get the count back.
        Refresh(healDamagedSlots: true);
    }

    /// <summary>The counter for this PC: a usage file in the given local data folder,
    /// hidden files under the local and common application data roots, and on Windows
    /// a HKEY_CURRENT_USER slot.</summary>
    public static TrialCounter ForThisPc(
        string product, string localDataDirectory, int freeSaves = DefaultFreeSaves)
    {
        var machineId = MachineIdentity.ForProduct(product);
        var tag = MachineTag(machineId);
        var slots = new List<ITrialSlot>
        {
            new FileTrialSlot(Path.Combine(localDataDirectory, "usage.dat"))
        };
        AddHiddenFile(slots, Environment.SpecialFolder.LocalApplicationData, product, "local");
        AddHiddenFile(slots, Environment.SpecialFolder.CommonApplicationData, product, "common");
#pragma warning disable CA1416 // platform guard is the OperatingSystem.IsWindows() check below
        if (OperatingSystem.IsWindows())
            slots.Add(new RegistryTrialSlot(@"Software\" + PlaceName(product, "registry"), "s-" + tag));
#pragma warning restore CA1416
        return new TrialCounter(product, machineId, slots, freeSaves);
    }

    private static void AddHiddenFile(
        List<ITrialSlot> slots, Environment.SpecialFolder root, string product, string place)
    {
        var dir = Environment.GetFolderPath(root);
        // GetFolderPath returns an empty string when a root is unavailable; that slot is skipped
        // instead of landing under a relative path.
        if (dir.Length > 0)
            slots.Add(new FileTrialSlot(Path.Combine(dir, PlaceName(product, place), "state.dat"), hidden: true));
    }

    public int FreeSaves { get; }
    public int Used { get; private set; }
    public int Remaining => Math.Max(0, FreeSaves - Used);
    public bool IsUsedUp => Remaining == 0;

    /// <summary>Re-reads all slots, picking up saves made by another process.</summary>
    public void Refresh() => Refresh(healDamagedSlots: false);

    /// <summary>Call this <i>before</i> starting a conversion. Incrementing first means a
    /// crash or kill mid-save still costs the save. When no slot accepts the record, the
    /// whole allowance counts as spent, so a locked-down account degrades to "locked"
    /// instead of "free".</summary>
    public void RecordSave()
    {
        // The lock covers the read, the increment and the write together, so two saves cannot both
        // start from the same count. Refresh takes the same named mutex again, which a Mutex
        // allows on the owning thread.
        using var _ = CrossProcessLock();
        Refresh();
        Used++;
        // One refusal is not a strike: when at least one slot accepted the increment the
        // count is on this machine. Only when every slot refused is the allowance spent.
        if (WriteAll(Used) == 0)
            Used = Math.Max(Used, FreeSaves);
    }

    private void Refresh(bool healDamagedSlots)
    {
        using var _ = CrossProcessLock();
        var records = _slots.Select(SafeRead).ToList();
        // The count never goes down inside one instance, even when every slot later reads empty.
        Used = Math.Max(Used,
            records.Select(ParseCount).DefaultIfEmpty(0).Max());
        // A slot is healed only once something has been used; with a zero count, missing slots are
        // left alone.
        if (healDamagedSlots && Used > 0 && records.Any(r => r?.Trim() != Seal(Used)))
            WriteAll(Used);
    }

    /// <summary>Persists to every slot that can take it; returns how many did. Used counts
    /// through the max of <i>readable</i> slots, so one read-only copy cannot pin it stale.</summary>
    private int WriteAll(int count)
    {
        var record = Seal(count);
        var written = 0;
        foreach (var slot in _slots)
        {
            try { slot.Write(record); written++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return written;
    }

    private static string? SafeRead(ITrialSlot slot)
    {
        try { return slot.Read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    private int ParseCount(string? record)
    {
        record = record?.Trim();
        // Empty or foreign text counts as zero, so a slot that was never written does not spend
        // anything.
        if (string.IsNullOrEmpty(record) || !record.StartsWith(RecordPrefix, StringComparison.Ordinal)) return 0;
        var parts = record.Split('.');
        // A record tagged for another machine is ignored, not punished, so copied profiles do not
        // lock this PC.
        if (parts.Length == 4 && parts[1] != _machineTag) return 0;
        // A record carrying this machine's tag counts only if its seal verifies.
        if (parts.Length == 4 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(record), Encoding.ASCII.GetBytes(Seal(n))))
            return n;
        // A signature that does not verify — including a bare "T1.<digits>" that any
        // text editor can write — counts as the whole allowance spent. Damage can only
        // ever shorten the demo, never extend it.
        return FreeSaves;
    }

    private string Seal(int count)
    {
        var mac = HMACSHA256.HashData(
            SealKey, Encoding.UTF8.GetBytes($"{_product}|{_machineId}|{count}"));
        return $"{RecordPrefix}{_machineTag}.{count.ToString(CultureInfo.InvariantCulture)}.{Base64Url.Encode(mac.AsSpan(0, 16))}";
    }

    /// <summary>A named mutex scoped to this machine+product, so two app instances in the
    /// same user session can't both see the same count and both save.</summary>
    private IDisposable CrossProcessLock()
    {
        // Mutex names are process-wide in the session; every TrialCounter for the same product and
        // machine gets the same mutex.
        var mutex = new Mutex(false, _lockName);
        try
        {
            if (mutex.WaitOne(TimeSpan.FromSeconds(5))) return new Releaser(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still owned on return, so it has to be released.
            return new Releaser(mutex);
        }
        // On timeout the mutex is not owned, so it is only disposed and never released.
        mutex.Dispose();
        // Couldn't get the lock — proceed rather than hang the UI; the worst case is no
        // serialization.
        return new Releaser(null);
    }

    /// <summary>The build secret behind the authentication code. Not secret from anyone
    /// who runs the app, of course — but it forces "recompute the checksum", instead of a
    /// table of valid digits.</summary>
    private static readonly byte[] SealKey = Convert.FromBase64String("SEALKEYPLACEHOLDER0000000000000000000000000=");

    /// <summary>Correlates one record to one machine without revealing the machine id.</summary>
    private static string MachineTag(string machineId)
        => Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes("brironor-trial-tag|" + machineId)).AsSpan(0, 6));

    /// <summary>A product- and place-specific folder/registry/mutex name: a stable GUID,
    /// in braces and upper case, derived from a salted digest, so the name itself
    /// reveals nothing about its purpose.</summary>
    private static string PlaceName(string product, string place)
        => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(
            "brironor-trial-slot|" + product.ToLowerInvariant() + "|" + place)).AsSpan(0, 16)).ToString("B").ToUpperInvariant();

    private sealed class Releaser : IDisposable
    {
        private Mutex? _mutex;

        public Releaser(Mutex? mutex) => _mutex = mutex;
        public void Dispose()
        {
            if (_mutex is null) return;
            // ReleaseMutex must run on the thread that acquired the mutex; releasing from another
            // thread throws.
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
