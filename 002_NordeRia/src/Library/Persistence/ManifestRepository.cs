/*
 * Keeps a JSON file that maps crash bundle ids to a work item id, an update time and a list of
 * attached bundle ids. Every call rereads the file, so nothing is cached in memory. Record and
 * RecordAttachment load, modify and save while holding one lock, which stops writers in this
 * instance from losing each other's updates. The read methods load without taking that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace NordeRia.Library.Persistence;

public sealed class CrashManifestEntry
{
    public int WorkItemId { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
    public List<string> AttachedBundleIds { get; set; } = new();
}

public sealed class CrashManifest
{
    public Dictionary<string, CrashManifestEntry> Entries { get; set; } = new();
}

public sealed class ManifestRepository
{
    private readonly string _manifestPath;
    private readonly object _lock = new();

    /// <summary>
    /// Creates the parent directory up front, so Save can write without checking first.
    /// </summary>
    public ManifestRepository(string manifestPath)
    {
        _manifestPath = Environment.ExpandEnvironmentVariables(manifestPath);
        Directory.CreateDirectory(Path.GetDirectoryName(_manifestPath)!);
    }

    public CrashManifest Load()
    {
        // A missing file, or JSON that deserializes to null, yields an empty manifest.
        if (!File.Exists(_manifestPath)) return new CrashManifest();
        var json = File.ReadAllText(_manifestPath);
        return JsonConvert.DeserializeObject<CrashManifest>(json) ?? new CrashManifest();
    }

    public void Save(CrashManifest m)
    {
        // Record and RecordAttachment call this while already holding the lock. Monitor locks are
        // reentrant, so the same thread enters again.
        lock (_lock)
        {
            var json = JsonConvert.SerializeObject(m, Formatting.Indented);
            File.WriteAllText(_manifestPath, json);
        }
    }

    public void Record(string bundleId, int wiId)
    {
        lock (_lock)
        {
            var m = Load();
            if (!m.Entries.TryGetValue(bundleId, out var e)) { e = new CrashManifestEntry { WorkItemId = wiId }; m.Entries[bundleId] = e; }
            e.WorkItemId = wiId;
            e.LastUpdatedUtc = DateTime.UtcNow;
            Save(m);
        }
    }

    public bool IsBundleAttached(string bundleId, int wiId)
    {
        var m = Load();
        // True only if the entry exists, belongs to wiId, and lists its own bundle id as attached.
        return m.Entries.TryGetValue(bundleId, out var e) && e.WorkItemId == wiId && e.AttachedBundleIds.Contains(bundleId);
    }

    public void RecordAttachment(string bundleId, int wiId)
    {
        lock (_lock)
        {
            var m = Load();
            if (!m.Entries.TryGetValue(bundleId, out var e)) { e = new CrashManifestEntry { WorkItemId = wiId }; m.Entries[bundleId] = e; }
            // A bundle id is added at most once. An existing entry keeps its WorkItemId.
            if (!e.AttachedBundleIds.Contains(bundleId)) e.AttachedBundleIds.Add(bundleId);
            e.LastUpdatedUtc = DateTime.UtcNow;
            Save(m);
        }
    }

    public int? GetWorkItemId(string bundleId)
    {
        var m = Load();
        return m.Entries.TryGetValue(bundleId, out var e) ? e.WorkItemId : (int?)null;
    }
}
