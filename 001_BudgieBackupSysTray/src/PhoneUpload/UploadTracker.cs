/*
 * Tracks files received from a phone, one row per file. BeginFile creates a row, registers it by
 * connection id and pushes it onto a bounded newest-first list. ReportProgress then updates the
 * row. CompleteFile or FailFile ends the row and bumps the totals. The totals change through
 * Interlocked operations. The recent list and the error log change only under _gate. Snapshot
 * copies all of them for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>How a single uploaded file ended up.</summary>
    internal enum UploadOutcome { Written, AlreadyReceived, Error }

    /// <summary>
    /// One file flowing (or that flowed) through the upload pipeline.
    ///
    /// Mutable + lock-free on purpose: the fields are written and read
    /// directly, without taking the tracker's lock.
    /// </summary>
    internal sealed class UploadTrackerRow
    {
        public string Name = "";
        public long BytesDone;
        public long BytesTotal;
        /// <summary>Uploading | Done | Failed | Already had.</summary>
        public string Status = "Uploading";
        public DateTime UpdatedUtc = DateTime.UtcNow;
    }

    /// <summary>Point-in-time copy of the tracker's counters, recent rows and errors.</summary>
    internal sealed class UploadSnapshot
    {
        public int FilesDone;
        public int FilesSkipped;
        public int FilesFailed;
        public long BytesDone;
        public IReadOnlyList<UploadTrackerRow> Recent = Array.Empty<UploadTrackerRow>();
        public IReadOnlyList<string> RecentErrors = Array.Empty<string>();
    }

    /// <summary>
    /// The PC-side source of truth for the "Receive from Phone" panel.
    /// </summary>
    internal sealed class UploadTracker
    {
        /// <summary>
        /// When the 201st row is added, the oldest row leaves the list; the caller's reference to
        /// that row stays valid.
        /// </summary>
        private const int MaxRecent = 200;
        private const int MaxErrors = 50;

        /// <summary>
        /// Guards only _recent and _errors; the four counters are updated outside this lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly LinkedList<UploadTrackerRow> _recent = new();
        /// <summary>
        /// Keyed by connection id. A second BeginFile on the same id replaces the entry, and the
        /// earlier row stays in _recent.
        /// </summary>
        private readonly ConcurrentDictionary<string, UploadTrackerRow> _inFlight = new();
        private readonly List<string> _errors = new();

        private int _filesDone, _filesSkipped, _filesFailed;
        private long _bytesDone;

        public UploadTrackerRow BeginFile(string connectionId, string name, long totalBytes)
        {
            var row = new UploadTrackerRow { Name = name, BytesTotal = totalBytes, Status = "Uploading" };
            _inFlight[connectionId] = row;
            lock (_gate)
            {
                // AddFirst plus RemoveLast keeps the list ordered newest first and trims from the
                // oldest end.
                _recent.AddFirst(row);
                while (_recent.Count > MaxRecent) _recent.RemoveLast();
            }
            return row;
        }

        public void ReportProgress(UploadTrackerRow row, long done, long total)
        {
            // These plain writes happen without the lock, so a snapshot can show BytesDone from
            // one report and BytesTotal from another.
            row.BytesDone = done;
            row.BytesTotal = total;
            row.UpdatedUtc = DateTime.UtcNow;
        }

        public void CompleteFile(string connectionId, UploadTrackerRow row, UploadOutcome outcome, long bytes)
        {
            _inFlight.TryRemove(connectionId, out _);
            row.UpdatedUtc = DateTime.UtcNow;
            switch (outcome)
            {
                case UploadOutcome.Written:
                    row.Status = "Done";
                    // Forces the row to show as complete whatever the last progress report said.
                    // For example, with a total of 1000 and last progress at 600, a Written
                    // outcome with bytes 1000 sets BytesDone to 1000, adds 1 to _filesDone and
                    // adds 1000 to _bytesDone.
                    row.BytesDone = row.BytesTotal;
                    System.Threading.Interlocked.Increment(ref _filesDone);
                    System.Threading.Interlocked.Add(ref _bytesDone, bytes);
                    break;
                case UploadOutcome.AlreadyReceived:
                    row.Status = "Already had";
                    // Skipped files count toward _filesSkipped but add nothing to _bytesDone.
                    row.BytesDone = row.BytesTotal;
                    System.Threading.Interlocked.Increment(ref _filesSkipped);
                    break;
                // Covers Error and any other value; the bytes argument is ignored and no error
                // message is logged, unlike FailFile.
                default:
                    row.Status = "Failed";
                    System.Threading.Interlocked.Increment(ref _filesFailed);
                    break;
            }
        }

        /// <summary>
        /// The row may be null; the failure is still counted and the reason still logged.
        /// </summary>
        public void FailFile(string connectionId, UploadTrackerRow? row, string reason)
        {
            _inFlight.TryRemove(connectionId, out _);
            if (row != null)
            {
                row.Status = "Failed";
                row.UpdatedUtc = DateTime.UtcNow;
            }
            System.Threading.Interlocked.Increment(ref _filesFailed);
            NoteError(reason);
        }

        public void NoteError(string message)
        {
            lock (_gate)
            {
                // Stamped with local time, giving entries such as "[14:03:07] message".
                _errors.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
                while (_errors.Count > MaxErrors) _errors.RemoveAt(0);
            }
        }

        public UploadSnapshot Snapshot()
        {
            lock (_gate)
            {
                // The lists are copied so callers can enumerate them while uploads continue. The
                // rows inside are the same objects and keep changing after the snapshot is taken.
                return new UploadSnapshot
                {
                    FilesDone = _filesDone,
                    FilesSkipped = _filesSkipped,
                    FilesFailed = _filesFailed,
                    BytesDone = _bytesDone,
                    Recent = _recent.Select(r => r).ToList(),
                    RecentErrors = _errors.ToList(),
                };
            }
        }
    }
}
