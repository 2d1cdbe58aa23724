using System.Buffers.Binary;
using System.Diagnostics;
using BriroNor.Core.Conversion;
using BriroNor.Core.Messaging;
using BriroNor.Core.Ndb;

namespace BriroNor.Core.Recovery;

/// <summary>Damage report of a PST file.</summary>
public sealed class HealthReport
{
    public string Path { get; init; } = "";
    public PstFileKind Kind { get; set; }
    public PstFormat Format { get; set; }
    public long FileSize { get; set; }
    public bool HeaderOk { get; set; }
    public bool IndexesOk { get; set; }
    public int Nodes { get; set; }
    public int Blocks { get; set; }
    /// <summary>Number of nodes whose data or subnodes cannot be read.</summary>
    public int UnreadableNodes { get; set; }
    public int Folders { get; set; }
    public int Items { get; set; }
    public List<string> Problems { get; } = [];
    public bool IsHealthy => HeaderOk && IndexesOk && UnreadableNodes == 0 && Problems.Count == 0;
}

public sealed class RepairOptions
{
    /// <summary>Repair mode; <see cref="RepairMode.DeepScan"/> always scans the entire file and rebuilds the indexes.</summary>
    public RepairMode Mode { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>Also recovers outdated copies of messages found by the deep scan.</summary>
    public bool RecoverDeletedItems { get; set; }
    public bool IncludeAssociatedItems { get; set; }
    public int? MaxItemsPerFolder { get; set; }
}

/// <summary>Opened defective PST file, with its indexes rebuilt if necessary.</summary>
public sealed class RepairSource : IDisposable
{
    /// <summary>Opened file; disposed together with this instance.</summary>
    public PstFile File { get; internal set; } = null!;
    /// <summary>Report of the precheck pass (header CRC, index CRC, readable nodes …).</summary>
    public HealthReport Health { get; init; } = new();
    /// <summary>True if indexes were rebuilt by a deep scan through the file.</summary>
    public bool UsedDeepScan { get; internal set; }
    public int BlocksRecovered { get; internal set; }
    public int NodesRecovered { get; internal set; }
    public List<uint>? DeletedItems { get; internal set; }

    public void Dispose() => File?.Dispose();
}

public sealed class RepairResult
{
    public ConversionResult Conversion { get; init; } = new();
    public HealthReport Health { get; init; } = new();
    /// <summary>True if indexes were rebuilt by a deep scan through the file.</summary>
    public bool UsedDeepScan { get; set; }
    public int BlocksRecovered { get; set; }
    public int NodesRecovered { get; set; }
    public TimeSpan Elapsed { get; set; }
}

/// <summary>
/// <b>Repairs</b> defective PST files: precheck, index rebuild and conversion into a clean PST file.
/// </summary>
public static class PstRepairer
{
    /// <summary>Analyzes a PST file: header and index integrity, readability of nodes.</summary>
    public static HealthReport Analyze(string path, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var report = new HealthReport { Path = path, FileSize = new FileInfo(path).Length };
        NdbReader ndb;
        // Tolerant mode lets an index with flaws still open, so the flaws land in Issues instead
        // of aborting the analysis.
        try { ndb = new NdbReader(path) { Tolerant = true }; }
        catch (PstFormatException e) { report.Problems.Add($"Header: {e.Message}"); return report; }
        using (ndb)
        {
            report.Kind = ndb.Header.Kind; report.Format = ndb.Header.Format; report.HeaderOk = ndb.Header.FullCrcOk;
            if (!report.HeaderOk) report.Problems.Add("Header checksum does not match.");
            var nodes = new List<NbtEntry>();
            try { foreach (var b in ndb.EnumerateBlocks()) report.Blocks++; foreach (var n in ndb.EnumerateNodes()) nodes.Add(n); }
            catch (PstFormatException e) { report.Problems.Add($"Index: {e.Message}"); }
            report.Nodes = nodes.Count;
            // Index integrity requires both a clean reader issue list and no exception while
            // enumerating; a header checksum problem, recorded in both, says nothing of the indexes.
            int headerProblems = report.HeaderOk ? 0 : 1;
            report.IndexesOk = ndb.Issues.Count == headerProblems && report.Problems.Count == headerProblems;
            int i = 0;
            foreach (var n in nodes)
            {
                ct.ThrowIfCancellationRequested();
                var t = Nid.TypeOf(n.Nid);
                if (t == NidType.NormalFolder) report.Folders++;
                if (t == NidType.NormalMessage) report.Items++;
                try
                {
                    if (n.BidData != 0) ndb.ReadDataTreeBlocks(n.BidData);
                    if (n.BidSub != 0) ndb.ReadSubnodes(n.BidSub);
                }
                catch (Exception e) when (e is PstFormatException or InvalidDataException) { report.UnreadableNodes++; if (report.Problems.Count < 200) report.Problems.Add($"Node 0x{n.Nid:X}: {e.Message}"); }
                if (++i % 256 == 0) progress?.Report((double)i / nodes.Count);
            }
            foreach (var issue in ndb.Issues.Take(200)) report.Problems.Add(issue.Message);
            progress?.Report(1);
        }
        return report;
    }

    /// <summary>Opens a defective PST file and rebuilds indexes if necessary. Can be inspected via <see cref="RepairSource.File"/> before conversion.</summary>
    public static RepairSource Prepare(string sourcePath, RepairOptions? options = null, IProgress<ConversionProgress>? progress = null, CancellationToken ct = default)
    {
        options ??= new RepairOptions();
        progress?.Report(new ConversionProgress("Checking file", null, 0, 0, 0, 0));
        var health = Analyze(sourcePath, null, ct);
        var ndb = new NdbReader(sourcePath) { Tolerant = true };
        var source = new RepairSource { Health = health };
        try
        {
            // A deep scan runs on request, to recover deleted items, or automatically whenever the
            // precheck found damaged indexes or unreadable nodes.
            bool deep = options.Mode == RepairMode.DeepScan || options.RecoverDeletedItems || !health.IndexesOk || health.UnreadableNodes > 0;
            if (deep)
            {
                source.UsedDeepScan = true;
                var scan = new BlockScanner(ndb).Scan(new Progress<double>(f => progress?.Report(new ConversionProgress("Scanning file", null, (long)(f * 1000), 1000, 0, 0))), ct);
                var (blocks, nodes, deleted) = MergeIndexes(ndb, scan, options.RecoverDeletedItems);
                ndb.UseIndexes(blocks, nodes);
                source.BlocksRecovered = blocks.Count;
                source.NodesRecovered = nodes.Count;
                if (options.RecoverDeletedItems) source.DeletedItems = deleted;
            }
            // Opening happens after UseIndexes, so the file view is built on the merged indexes.
            source.File = PstFile.Open(ndb, sourcePath);
            return source;
        }
        catch { ndb.Dispose(); throw; }
    }

    /// <summary>Converts a <see cref="RepairSource"/> into a clean output PST.</summary>
    public static RepairResult Repair(RepairSource source, string outputPath, RepairOptions? options = null, IProgress<ConversionProgress>? progress = null, CancellationToken ct = default)
    {
        options ??= new RepairOptions();
        var sw = Stopwatch.StartNew();
        var conversionOptions = new ConversionOptions
        {
            DisplayName = options.DisplayName,
            MaxItemsPerFolder = options.MaxItemsPerFolder,
            IncludeAssociatedItems = options.IncludeAssociatedItems,
            UseNodeIndex = true,
            RecoveredDeletedItems = source.DeletedItems
        };
        var conversion = PstConverter.Convert(source.File, outputPath, conversionOptions, progress, ct);
        return new RepairResult
        {
            Conversion = conversion,
            Health = source.Health,
            UsedDeepScan = source.UsedDeepScan,
            BlocksRecovered = source.BlocksRecovered,
            NodesRecovered = source.NodesRecovered,
            Elapsed = sw.Elapsed
        };
    }

    /// <summary>Opens a defective PST file, rebuilds indexes if necessary and writes a clean PST.</summary>
    public static RepairResult Repair(string sourcePath, string outputPath, RepairOptions? options = null, IProgress<ConversionProgress>? progress = null, CancellationToken ct = default)
    {
        // Single Stopwatch for prepare + repair, so that Elapsed covers the entire operation.
        var sw = Stopwatch.StartNew();
        using var source = Prepare(sourcePath, options, progress, ct);
        // The same options and cancellation token drive both phases.
        var result = Repair(source, outputPath, options, progress, ct);
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>Merges indexes parsed from B‑tree pages with recovered blocks and nodes from self‑describing blocks and NBT pages.</summary>
    private static (Dictionary<ulong, BbtEntry> Blocks, Dictionary<uint, NbtEntry> Nodes, List<uint> Deleted) MergeIndexes(NdbReader ndb, ScanResult scan, bool includeDeleted)
    {
        var blocks = new Dictionary<ulong, BbtEntry>(scan.Blocks);
        // Blocks found by the scan take precedence; the on-disk index only adds BIDs the scan did
        // not verify. Keys are masked the same way as in the scan.
        try { foreach (var b in ndb.EnumerateBlocks()) blocks.TryAdd(b.Bid & ~1UL, b); }
        catch (PstFormatException) { /* file too defective – keep what the scan delivered */ }

        var nodes = new Dictionary<uint, NbtEntry>();
        try { foreach (var n in ndb.EnumerateNodes()) nodes[n.Nid] = n; }
        catch (PstFormatException) { /* ditto */ }
        // The on-disk node index wins here; scanned nodes only fill Nids that it lacks.
        foreach (var (nid, (e, _)) in scan.Nodes)
            if (!nodes.ContainsKey(nid)) nodes[nid] = e;

        var deleted = new List<uint>();
        if (includeDeleted)
        {
            foreach (var (nid, old) in scan.StaleNodes)
            {
                if (Nid.TypeOf(nid) is not (NidType.NormalMessage or NidType.AssocMessage)) continue;
                // A stale copy pointing at the same data as the live node holds nothing new and is
                // skipped.
                if (nodes.TryGetValue(nid, out var cur) && cur.BidData == old.BidData) continue;   // unchanged
                // A stale copy is recovered only if its data block is still indexed, so it stays
                // readable.
                if (!blocks.ContainsKey(old.BidData & ~1UL)) continue;
                var target = nid;
                // A Nid already in use gets a fresh message Nid numbered from 0x400000 upward; the
                // first recovered item gets index 0x400000, the next 0x400001.
                if (nodes.ContainsKey(target)) target = Nid.Make(NidType.NormalMessage, 0x40_0000 + (uint)deleted.Count);
                // A parent of uint.MaxValue detaches the recovered copy from every existing
                // folder.
                nodes[target] = old with { Nid = target, NidParent = uint.MaxValue };
                deleted.Add(target);
            }
        }
        return (blocks, nodes, deleted);
    }
}
