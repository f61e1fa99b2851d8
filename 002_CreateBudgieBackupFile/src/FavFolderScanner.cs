using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Background scanner for Fav Folders: counts each folder on a worker and streams
    /// results through a callback so the grid repaints row by row.
    ///
    /// Serial per PHYSICAL DRIVE, parallel between drives: folders on one drive/share run
    /// one after another on a single lane, so they do not fight each other for the disk.
    /// A folder on another disk gets its own lane. A solid-state drive is split into up
    /// to <see cref="SsdConcurrentScans"/> lanes, its folders dealt out in turn.
    /// </summary>
    internal sealed class FavFolderScanner : IDisposable
    {
        // Most lanes a single solid-state drive is split into.
        internal const int SsdConcurrentScans = 3;

        private readonly Action<FavFolderRow> _onRowChanged;
        private readonly Action? _onPassFinished;           // after a full pass completes
        private CancellationTokenSource? _cts;
        private bool _disposed;
        private Task _task = Task.CompletedTask;

        internal FavFolderScanner(Action<FavFolderRow> onRowChanged, Action? onPassFinished = null)
        {
            _onRowChanged = onRowChanged;
            _onPassFinished = onPassFinished;
        }

        /// <summary>Completes when the current scan task chain has fully finished.</summary>
        internal Task Completion { get { return _task; } }

        internal bool IsDisposed { get { return _disposed; } }

        internal void Start(IReadOnlyList<FavFolderRow> rows)
        {
            if (_disposed) { return; }

            CancellationTokenSource? previousCts = _cts;
            Task previousTask = _task;

            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;

            // Chain onto the CURRENT task: the new pass cancels the previous one and waits
            // for it to finish, so two passes never walk the same drive at once.
            _task = RunAsync(rows, previousTask, previousCts, cts);
        }

        /// <summary>
        /// Cancels ONE row's scan. The row is marked cancelled and stops counting; the
        /// scan of the other folders carries on untouched.
        /// </summary>
        internal void CancelRow(FavFolderRow? row)
        {
            if (row is null) { return; }
            row.Cancelled = true;
            // The row's token is linked to the pass token, so this stops one folder only. A row
            // already marked Cancelled is skipped when its lane reaches it.
            try { row.Cts?.Cancel(); }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScanner.CancelRow Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.Medium);
            }
        }

        internal void CancelAll()
        {
            try { _cts?.Cancel(); }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScanner.CancelAll Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.Medium);
            }
        }

        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            CancellationTokenSource? cts = _cts;
            _cts = null;
            try { cts?.Cancel(); }
            catch { }
            // The source is disposed only after the running chain ends, so a scan still checking
            // its token never touches a disposed source.
            if (cts is not null)
            {
                _task.ContinueWith(_ => { try { cts.Dispose(); } catch { } }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        // One pass: wait for the superseded pass to let go, split the rows into lanes off
        // the UI thread, run every lane at once and report the end of the pass.
        private async Task RunAsync(IReadOnlyList<FavFolderRow> rows, Task previousTask, CancellationTokenSource? previousCts, CancellationTokenSource cts)
        {
            try { previousCts?.Cancel(); }
            catch { }

            // The superseded pass ends cancelled by design - nothing to report.
            try { await previousTask.ConfigureAwait(true); }
            catch { }

            // The previous source is disposed only after its task has ended, because the old lanes
            // still read its token until then.
            try { previousCts?.Dispose(); }
            catch { }

            if (_disposed || cts.IsCancellationRequested) { return; }

            CancellationToken token = cts.Token;
            try
            {
                if (rows.Count == 0) { return; }

                // Lanes are built on a worker thread because looking up the physical disk and
                // media kind for each path may block. Awaiting with ConfigureAwait(true) comes
                // back to the captured context for the lane work that follows.
                List<List<FavFolderRow>> lanes = await Task.Run(() => BuildLanes(rows), token).ConfigureAwait(true);

                if (_disposed || token.IsCancellationRequested) { return; }

                // The lanes run at the same time, while each lane scans its own folders one after
                // another.
                await Task.WhenAll(lanes.Select(lane => ScanLaneAsync(lane, token))).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScanner pass failed." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return;
            }

            if (_disposed || token.IsCancellationRequested) { return; }

            try { _onPassFinished?.Invoke(); }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScanner pass-finished callback failed." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            }
        }

        /// <summary>Groups the rows by physical disk, then splits each disk into its lanes.</summary>
        internal static List<List<FavFolderRow>> BuildLanes(IReadOnlyList<FavFolderRow> rows)
        {
            // Rows on the same physical disk share one group, whatever their drive letters.
            return rows.GroupBy(r => DriveMediaInfo.GetPhysicalDiskKey(r.Path))
                       .SelectMany(g => SplitDiskGroup(g.ToList()))
                       .ToList();
        }

        /// <summary>
        /// One lane for a disk, or up to <see cref="SsdConcurrentScans"/> lanes for a
        /// solid-state drive, its folders dealt out round-robin.
        /// </summary>
        internal static IEnumerable<List<FavFolderRow>> SplitDiskGroup(List<FavFolderRow> rows)
        {
            // The media kind of the first row stands for the whole group, and the test matches
            // that exact text. At most rows.Count lanes are made, so no lane is empty.
            int laneCount = rows.Count > 0 && string.Equals(DriveMediaInfo.GetDriveMediaKind(rows[0].Path), "Solid State Drive (Faster)", StringComparison.Ordinal)
                ? Math.Min(SsdConcurrentScans, rows.Count)
                : 1;

            if (laneCount <= 1)
            {
                yield return rows;
                yield break;
            }

            List<List<FavFolderRow>> lanes = new List<List<FavFolderRow>>();
            for (int i = 0; i < laneCount; i++)
            {
                lanes.Add(new List<FavFolderRow>());
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // The rows are dealt out in turn. For example, 7 rows over 3 lanes give lanes of
                // 3, 2 and 2.
                lanes[i % laneCount].Add(rows[i]);
            }
            foreach (List<FavFolderRow> lane in lanes)
            {
                yield return lane;
            }
        }

        // Counts the folders of one lane one after another. A cancelled or failed folder
        // goes back to Pending; a cancel of the whole pass ends the lane.
        private async Task ScanLaneAsync(List<FavFolderRow> lane, CancellationToken token)
        {
            foreach (FavFolderRow row in lane)
            {
                if (_disposed || token.IsCancellationRequested) { return; }
                if (row.Cancelled) { continue; }

                // A linked source lets CancelRow stop this folder while a cancel of the pass still
                // reaches it.
                using (CancellationTokenSource rowCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    row.Cts = rowCts;
                    try
                    {
                        row.State = FavFolderScanState.Scanning;
                        row.ClearLive();
                        Report(row);

                        Progress<FavFolderCounts> progress = new Progress<FavFolderCounts>(c =>
                        {
                            if (row.State != FavFolderScanState.Scanning) { return; }
                            row.LiveFolders = c.Folders;
                            row.LiveFiles = c.Files;
                            row.LiveBytes = c.Bytes;
                            row.LivePartial = c.Partial;
                            Report(row);
                        });

                        FavFolderScanOutcome? outcome = null;
                        try
                        {
                            // ScanFolder runs on a worker thread, while the Progress callbacks go
                            // to the context captured when the Progress was created, which is the
                            // UI context when the pass started on the UI thread.
                            outcome = await Task.Run(() => FavFolderScan.ScanFolder(row.Path, rowCts.Token, progress), rowCts.Token).ConfigureAwait(true);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            VerboseLog.Log("Fav folder count failed for '" + row.Path + "'." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                        }

                        if (_disposed) { return; }

                        // A null outcome means ScanFolder threw, and that row also goes back to
                        // Pending, not Failed. Only a cancel of the whole pass ends the lane; a
                        // cancelled or failed row lets the lane move on.
                        if (token.IsCancellationRequested || rowCts.IsCancellationRequested || outcome is null || outcome.Cancelled)
                        {
                            row.State = FavFolderScanState.Pending;
                            row.ClearLive();
                            Report(row);
                            if (token.IsCancellationRequested) { return; }
                            continue;
                        }

                        row.ClearLive();
                        if (outcome.Missing)
                        {
                            row.State = FavFolderScanState.Missing;
                            // Remembered figures are cleared so a Missing row does not go on
                            // showing old counts.
                            row.HasFigures = false;
                            row.FromCache = false;
                        }
                        else
                        {
                            row.ApplyCounts(outcome.Counts, false, DateTime.UtcNow);
                            row.State = FavFolderScanState.Done;
                        }
                        Report(row);
                    }
                    finally
                    {
                        // The handle is cleared before the using block disposes the source, so a
                        // later CancelRow on this row does nothing instead of reaching a disposed
                        // source.
                        row.Cts = null;
                    }
                }
            }
        }

        private void Report(FavFolderRow row)
        {
            if (_disposed) { return; }
            try { _onRowChanged(row); }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScanner row callback failed." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            }
        }
    }
}
