/*
 * Builds, once per session, a map from drive letter to per-physical-disk health data by querying
 * three WMI sources in turn: Win32_DiskDrive with its partitions and logical disks, the Windows
 * Storage MSFT_PhysicalDisk namespace, and the root\wmi failure-predict classes. Each source fills
 * fields on the same DriveSmartInfo objects, matched by disk index or PNP device ID, and a source
 * that throws is logged and skipped. FinishSmartInfo then derives a verdict, reasons and a text
 * report per disk. EnsureCacheAsync starts the build; the synchronous lookups return null until
 * that task has completed successfully.
 */
using System;
using System.Linq;
using System.Management;

namespace CreateBudgieBackupFile;

/// <summary> Per-physical-drive S.M.A.R.T. / storage-health info, cached once… </summary>
public static class DriveSmart
{
    /// <summary>
    /// Shared build task, null until first requested and replaced on a refresh, so readers copy it
    /// into a local before testing it.
    /// </summary>
    private static System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<char, DriveSmartInfo>> _smartCacheTask;

    /// <summary>
    /// The ??= starts BuildSmartCache on the thread pool only while the field is null; later calls
    /// get the same task, even a faulted one.
    /// </summary>
    public static System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<char, DriveSmartInfo>> EnsureCacheAsync()
        => _smartCacheTask ??= System.Threading.Tasks.Task.Run(BuildSmartCache);

    /// <summary>
    /// Never waits for the build: returns null while it runs, after it faulted, for paths without a
    /// drive letter, or for letters not mapped to a physical disk.
    /// </summary>
    public static DriveSmartInfo GetInfoForPath(string path)
    {
        var cached = _smartCacheTask;
        // IsCompletedSuccessfully ensures that reading Result below neither blocks nor throws.
        if (cached == null || !cached.IsCompletedSuccessfully) return null;
        try
        {
            var root = System.IO.Path.GetPathRoot(path);
            // A relative path such as "backup\file" has an empty root, and UNC or "\dir" paths
            // have roots starting with a backslash; neither has a drive letter to look up.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\")) return null;
            // Keys are upper-cased when built, so "c:\data" and "C:\data" both find key 'C'.
            return cached.Result.TryGetValue(char.ToUpperInvariant(root[0]), out var info) ? info : null;
        }
        catch (Exception ex) // from path and cache
        {
            VerboseLog.Log("GetInfoForPath (Path: " + path + ")" + " Exception." + Environment.NewLine +
                "Error details:" + Environment.NewLine +
                ex.Message, VerboseLog.LogLevel.High);
            return null;
        }
    }

    /// <summary>
    /// Null when there is no info or the verdict is "Unknown", otherwise the verdict text itself.
    /// </summary>
    public static string HealthTagForPath(string path)
    {
        var info = GetInfoForPath(path);
        return info == null || info.Verdict == "Unknown" ? null : info.Verdict;
    }

    /// <summary>
    /// Any verdict other than the three known ones, including null or "Unknown", gets the
    /// information symbol.
    /// </summary>
    public static string Glyph(string verdict) => verdict switch { "Healthy" => "\u2714", "Warning" => "\u26A0", "Unhealthy" => "\u2620", _ => "\u2139" };

    /// <summary>
    /// Awaits the shared build, then rebuilds the whole cache when the path's letter is missing
    /// from it, e.g. a disk attached after the first scan. Each letter can trigger only one rebuild
    /// per session, so repeated lookups for a letter with no physical disk do not rescan WMI each
    /// time.
    /// </summary>
    public static async System.Threading.Tasks.Task<DriveSmartInfo> GetInfoRefreshingAsync(string path)
    {
        try { await EnsureCacheAsync(); }
        catch (Exception ex) { VerboseLog.Log("EnsureCacheAsync Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return null; }

        var entry = GetInfoForPath(path);
        if (entry != null) return entry;

        string root = null;
        try { root = System.IO.Path.GetPathRoot(path); } catch (Exception ex) { VerboseLog.Log("GetPathRoot Exception (Path: " + path + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\")) return null;

        var letter = char.ToUpperInvariant(root[0]);
        // HashSet.Add returns false for a letter already tried; the lock guards the set against
        // concurrent callers.
        lock (_refreshTried) { if (!_refreshTried.Add(letter)) return null; }

        // Assigning the new task to the shared field replaces the cache for every caller, so the
        // final lookup and later GetInfoForPath calls read the new map.
        try { await (_smartCacheTask = System.Threading.Tasks.Task.Run(BuildSmartCache)); }
        catch (Exception ex) { VerboseLog.Log("BuildSmartCache Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return null; }
        return GetInfoForPath(path);
    }

    /// <summary> Log everything ONCE per session - and only once it's AVAILABLE.
    /// Deliberately NOT called from EnsureCacheAsync. </summary>
    private static bool _loggedToVerboseLog;
    public static void LogAllOnce()
    {
        if (_loggedToVerboseLog) return;
        // The flag is set before the cache check, so a call made while the build is still running,
        // or after it failed, uses up the single attempt and logs nothing.
        _loggedToVerboseLog = true;
        try
        {
            var cached = _smartCacheTask;
            if (cached == null || !cached.IsCompletedSuccessfully) return;
            // A disk with several letters appears once per letter in Values; Distinct collapses
            // those repeats so each disk is logged once.
            foreach (var d in cached.Result.Values.Distinct())
            {
                VerboseLog.Log($"SMART: Disk #{d.DiskIndex} {d.Model} - verdict {d.Verdict}" + (d.VerdictReasons.Length > 0 ? $" ({d.VerdictReasons})" : ""), VerboseLog.LogLevel.Normal);
                foreach (var line in d.Report.Split('\n'))
                {
                    // Trimming '\r' handles the CR LF line ends that AppendLine writes; blank
                    // report lines are skipped.
                    var l = line.Trim('\r', ' ');
                    if (l.Length > 0) VerboseLog.Log("SMART:   " + l, VerboseLog.LogLevel.Normal);
                }
            }
        }
        catch (Exception ex) { VerboseLog.Log("LogAllOnce Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }
    }

    /// <summary>
    /// Letters that already triggered a rebuild in GetInfoRefreshingAsync; entries are never
    /// removed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<char> _refreshTried = new();

    /// <summary>
    /// Only the letter map is returned, so disks without a lettered volume are still finished but
    /// cannot be reached by lookup.
    /// </summary>
    private static System.Collections.Generic.Dictionary<char, DriveSmartInfo> BuildSmartCache()
    {
        var letterMap = new System.Collections.Generic.Dictionary<char, DriveSmartInfo>();
        var disks = new System.Collections.Generic.List<DriveSmartInfo>();

        // WMI - everything 2008R2 has
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            foreach (ManagementObject d in s.Get())
            {
                // A missing Index casts ulong.MaxValue to int, giving -1 in an unchecked context.
                var info = new DriveSmartInfo { DiskIndex = (int)(GetU(d, "Index") ?? ulong.MaxValue) };
                info.Model = (d["Model"] as string ?? "").Trim();
                info.Serial = (d["SerialNumber"] as string ?? "").Trim();
                info.Bus = d["InterfaceType"] as string ?? "";
                info.WmiStatus = d["Status"] as string ?? "";
                info.Pnp = d["PNPDeviceID"] as string ?? "";
                info.SizeBytes = GetU(d, "Size") ?? 0;

                // Walks disk, partition, logical disk; a logical disk's DeviceID starts with its
                // letter, as in "C:".
                foreach (ManagementObject part in d.GetRelated("Win32_DiskPartition"))
                    foreach (ManagementObject ld in part.GetRelated("Win32_LogicalDisk"))
                    {
                        var id = ld["DeviceID"] as string;
                        if (string.IsNullOrEmpty(id)) continue;
                        var ch = char.ToUpperInvariant(id[0]);
                        info.Letters.Add(ch);
                        // If a letter turned up under two disks, the later disk wins.
                        letterMap[ch] = info;
                    }

                disks.Add(info);
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Log("WMI service down - cache stays empty." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
        }

        // MSFT_PhysicalDisk - nice data, only on newer Windows
        try
        {
            // Connect throws where this namespace does not exist; the catch below leaves the Win32
            // data as it is.
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk")))
            foreach (ManagementObject pd in s.Get())
            {
                // DeviceId is a string holding the number that Win32_DiskDrive reports as Index;
                // non-numeric IDs and unmatched disks are skipped.
                if (!int.TryParse(pd["DeviceId"] as string, out var idx)) continue;
                var dInfo = disks.FirstOrDefault(d => d.DiskIndex == idx);
                if (dInfo == null) continue;

                var media = GetU(pd, "MediaType");
                // MediaType 4 means SSD and 3 means HDD; any other value, or none, leaves the type
                // unknown.
                dInfo.IsSsd = media == 4 ? true : media == 3 ? false : (bool?)null;

                var rpm = GetU(pd, "SpindleSpeed");
                // Zero and uint.MaxValue are both treated as no spindle speed.
                if (rpm is > 0 and < uint.MaxValue) dInfo.SpindleRpm = (uint)rpm.Value;

                // Any status other than 0, 1 or 2 becomes "", which FinishSmartInfo treats as no
                // Storage health data.
                dInfo.StorageHealth = GetU(pd, "HealthStatus") switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "" };

                try // not every disk has counters
                {
                    foreach (ManagementObject c in pd.GetRelated("MSFT_StorageReliabilityCounter"))
                    {
                        // Keeps the first hours seen; ATA attribute 9 later fills this only if it
                        // is still null.
                        dInfo.PowerOnHours ??= GetU(c, "PowerOnHours");
                        var temp = GetU(c, "Temperature");
                        if (temp is > 0) dInfo.TemperatureC = (uint)temp.Value;
                        dInfo.ReadErrorsTotal = GetU(c, "ReadErrorsTotal");
                        dInfo.ReadErrorsUncorrected = GetU(c, "ReadErrorsUncorrected");
                        var wear = GetU(c, "Wear");
                        // Values above 100 are dropped, so the byte cast never truncates.
                        if (wear is <= 100) dInfo.WearPercent = (byte)wear.Value;
                    }
                }
                catch (Exception ex) // no counters
                {
                    VerboseLog.Log("Counters not supported on this disk." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Log("Namespace unavailable (old Windows)." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
        }

        // ATA SMART data from the disk driver itself:
        // raw attributes, the manufacturer's own prediction flag, and SSD life
        // counters carried over from the drive's own vendor block
        foreach (var (cls, hasData) in new[] { ("MSStorageDriver_FailurePredictStatus", false), ("MSStorageDriver_FailurePredictData", true) })
        try
        {
            // Runs twice: the status class sets PredictFailure and the data class supplies the raw
            // attribute block; each pass has its own try, so one failing does not skip the other.
            var scope = new ManagementScope(@"\\.\root\wmi");
            scope.Connect();
            using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + cls)))
            foreach (ManagementObject o in s.Get())
            {
                // instance name carries a "_n" suffix - cut it off
                var inst = o["InstanceName"] as string ?? "";
                // "ABC\DEF_0" becomes "ABC\DEF"; a name with no underscore, or only a leading one,
                // is kept whole.
                var us = inst.LastIndexOf('_');
                if (us > 0) inst = inst[..us];
                // Disks with an empty PNP ID never match.
                var dInfo = disks.FirstOrDefault(d => d.Pnp.Length > 0 && string.Equals(d.Pnp, inst, StringComparison.OrdinalIgnoreCase));
                if (dInfo == null) continue;

                if (!hasData) dInfo.PredictFailure = o["PredictFailure"] as bool?;
                else ParseAtaSmartAttributes(o["VendorSpecific"] as byte[], dInfo);
            }
        }
        catch (Exception ex) { VerboseLog.Log("ATA SMART not exposed (NVMe/USB/RAID) Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); } // NVMe/USB/virtual/RAID - not everything speaks ATA

        // Every disk found is finished, lettered or not.
        foreach (var dInfo in disks) FinishSmartInfo(dInfo);
        return letterMap;
    }

    // ATA attributes: 12-byte entries starting at offset 2, raw value in
    // bytes [5..10], 241/242 = lifetime block writes/reads
    private static void ParseAtaSmartAttributes(byte[] v, DriveSmartInfo info)
    {
        // Fourteen bytes is the 2-byte header plus one 12-byte entry.
        if (v == null || v.Length < 14) return;
        // For a 38-byte block, entries start at 2, 14 and 26; a trailing partial entry is ignored.
        for (int i = 2; i + 12 <= v.Length; i += 12)
        {
            var id = v[i];
            if (id == 0) continue;
            long raw = 0;
            // Reads the six raw bytes little-endian, most significant first: bytes 10 27 00 00 00
            // 00 give 0x2710 = 10000.
            for (int b = 5; b >= 0; b--) raw = (raw << 8) | v[i + 5 + b];
            switch (id)
            {
                case 1: info.ReadErrorRateRaw = raw; break;
                // Only the low 32 bits are kept.
                case 5: info.ReallocatedSectors = raw & 0xFFFFFFFF; break;
                case 9: info.PowerOnHours ??= (ulong)(raw & 0xFFFFFFFF); break;
                // The raw count is taken as 512-byte units: 1000 gives 512,000 bytes.
                case 241: info.HostWritesBytes = (ulong)raw * 512UL; break;
                case 242: info.HostReadsBytes = (ulong)raw * 512UL; break;
            }
        }
    }

    /// <summary>
    /// Bad always sets Unhealthy, and Warn never lowers it, so check order does not change the
    /// verdict, only the order of reasons.
    /// </summary>
    private static void FinishSmartInfo(DriveSmartInfo d)
    {
        var reasons = new System.Collections.Generic.List<string>();
        var verdict = "Healthy";
        // Example: 10 reallocated sectors and 25,000 hours give Warning with two reasons; adding a
        // failure prediction gives Unhealthy with three.
        void Warn(string r) { if (verdict != "Unhealthy") verdict = "Warning"; reasons.Add(r); }
        void Bad(string r) { verdict = "Unhealthy"; reasons.Add(r); }

        if (d.PredictFailure == true) Bad("the drive itself predicts imminent failure (S.M.A.R.T. trip)");
        if (d.StorageHealth == "Unhealthy") Bad("Windows Storage reports the disk as Unhealthy");
        else if (d.StorageHealth == "Warning") Warn("Windows Storage reports a health warning");
        if ((d.ReadErrorsUncorrected ?? 0) > 0) Bad($"{d.ReadErrorsUncorrected:N0} uncorrected read errors");
        if (d.ReallocatedSectors >= 50) Bad($"{d.ReallocatedSectors:N0} reallocated sectors");
        else if (d.ReallocatedSectors > 0) Warn($"{d.ReallocatedSectors:N0} reallocated sector(s)");
        if (d.WearPercent >= 90) Bad($"SSD wear at {d.WearPercent}%");
        else if (d.WearPercent >= 70) Warn($"SSD wear at {d.WearPercent}%");
        if ((d.PowerOnHours ?? 0) > 20000) Warn($"over 20,000 power-on hours ({d.PowerOnHours:N0})");
        if (d.TemperatureC >= 55) Warn($"running hot ({d.TemperatureC} °C)");

        // Temperature, read error rate and host byte counts do not count here, so a disk with only
        // a temperature of 60 °C gets "Unknown" though its reasons still hold the heat warning.
        bool hasAny = d.PowerOnHours != null || d.PredictFailure != null || d.StorageHealth != "" || d.ReallocatedSectors != null || d.ReadErrorsTotal != null || d.WearPercent != null;
        d.Verdict = hasAny ? verdict : "Unknown";
        d.VerdictReasons = string.Join("; ", reasons);

        var sb = new System.Text.StringBuilder();
        string type = d.IsSsd == true ? "Solid State Drive" : d.IsSsd == false ? "Magnetic Hard Drive" : "Unknown media type";
        sb.AppendLine($"{d.Model}  (Disk #{d.DiskIndex}, {d.Bus})");
        if (d.Letters.Count > 0) sb.AppendLine("Volumes: " + string.Join(", ", d.Letters.Select(c => c + ":\\")));
        sb.AppendLine("Type: " + type + (d.SpindleRpm > 0 ? $" - {d.SpindleRpm:N0} RPM" : ""));
        if (d.SizeBytes > 0) sb.AppendLine("Capacity: " + FormatBytesSmart(d.SizeBytes));
        if (d.Serial.Length > 0) sb.AppendLine("Serial: " + d.Serial);
        sb.AppendLine();
        if (d.WmiStatus.Length > 0) sb.AppendLine("WMI Status: " + d.WmiStatus);
        if (d.StorageHealth.Length > 0) sb.AppendLine("Storage Health: " + d.StorageHealth);
        if (d.PredictFailure != null) sb.AppendLine("Drive predicts failure: " + (d.PredictFailure.Value ? "YES" : "No"));
        // 8760 hours make one year, so 20,000 hours shows as about 2.3 years.
        if (d.PowerOnHours != null) sb.AppendLine($"Power-On Hours: {d.PowerOnHours:N0}  (~{d.PowerOnHours / 8760.0:0.0} years powered)");
        if (d.TemperatureC != null) sb.AppendLine($"Temperature: {d.TemperatureC} °C");
        if (d.ReallocatedSectors != null) sb.AppendLine($"Reallocated Sectors: {d.ReallocatedSectors:N0}");
        if (d.ReadErrorRateRaw != null) sb.AppendLine($"Read Error Rate (raw): {d.ReadErrorRateRaw:N0}");
        if (d.ReadErrorsTotal != null) sb.AppendLine($"Read Errors total / uncorrected: {d.ReadErrorsTotal:N0} / {d.ReadErrorsUncorrected ?? 0:N0}");
        if (d.WearPercent != null) sb.AppendLine($"SSD Wear: {d.WearPercent}%");
        if (d.HostReadsBytes != null) sb.AppendLine("Total Host Reads: " + FormatBytesSmart(d.HostReadsBytes.Value));
        if (d.HostWritesBytes != null) sb.AppendLine("Total Host Writes: " + FormatBytesSmart(d.HostWritesBytes.Value));
        sb.AppendLine();

        sb.Append("Estimated Health: " + d.Verdict);
        if (reasons.Count > 0) sb.Append(" - " + string.Join("; ", reasons));
        d.Report = sb.ToString();
    }

    /// <summary>
    /// A missing property makes the indexer throw, and a negative or non-numeric value makes
    /// Convert throw; both become null.
    /// </summary>
    private static ulong? GetU(ManagementBaseObject mo, string prop)
    {
        try { object v = mo[prop]; return v == null ? null : Convert.ToUInt64(v); }
        catch { return null; }
    }

    private static string FormatBytesSmart(ulong b)
    {
        const double MB = 1048576d, GB = 1073741824d, TB = 1099511627776d;
        // Binary units: 500,107,862,016 bytes shows as "465.8 GB"; anything under 1 GB is given in
        // MB, e.g. "0.5 MB".
        return b >= TB ? $"{b / TB:0.0} TB" : b >= GB ? $"{b / GB:0.0} GB" : $"{b / MB:0.0} MB";
    }
}
