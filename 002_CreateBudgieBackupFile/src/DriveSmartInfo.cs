/*
 * Holds the readings and verdict gathered for one physical disk as plain public fields.
 */
using System.Collections.Generic;

namespace CreateBudgieBackupFile
{
    /// <summary>One row per physical disk with every hardware signal we could read, plus a verdict.</summary>
    public sealed class DriveSmartInfo
    {
        /// <summary>
        /// -1 marks a row whose disk index was never assigned.
        /// </summary>
        public int DiskIndex = -1;
        public string Model = "";
        public string Serial = "";
        public string Bus = "";
        public ulong SizeBytes;
        /// <summary>
        /// Nullable readings stay null until set, which keeps an absent value apart from false or
        /// zero.
        /// </summary>
        public bool? IsSsd;
        public uint? SpindleRpm;
        public ulong? PowerOnHours;
        public uint? TemperatureC;
        public ulong? ReadErrorsTotal;
        public ulong? ReadErrorsUncorrected;
        public byte? WearPercent;
        public long? ReallocatedSectors;
        public long? ReadErrorRateRaw;
        public ulong? HostWritesBytes;
        public ulong? HostReadsBytes;
        public bool? PredictFailure;
        public string WmiStatus = "";
        public string Pnp = "";
        public string StorageHealth = "";
        public List<char> Letters = new();
        /// <summary>
        /// Starts as "Unknown" and stays that way unless a verdict is assigned.
        /// </summary>
        public string Verdict = "Unknown";
        public string VerdictReasons = "";
        public string Report = "";
    }
}
