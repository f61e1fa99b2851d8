/*
 * Plain enumerations with no explicit values, so each member is numbered from zero in the order
 * listed. A default-initialized field holds the first member, for example LoadStepState.Pending or
 * ServerStatusKind.Unknown. Reordering members changes those numbers.
 */
namespace BudgieBackupSysTray;

internal enum BudgieApp { Create, Run, Updater, SysTray, Sync, ScreenSaver }
internal enum LaunchOutcome { FocusedExisting, StartedNew, AlreadyRunningNoWindow, NotInstalled, Failed, CancelledByUser }
public enum LoadStepState { Pending, Running, Done, Warn, Fail, Skipped }
internal enum ReadinessSeverity { Ok, Warning, Error }
internal enum RegistryRepairOutcome { AlreadyCorrect, Repaired, Failed }
internal enum ScheduleFrequency { Daily, Weekly, Once, AtLogon }
internal enum ServerStatusKind { Unknown, Operational, DegradedPerformance, PartialOutage, MajorOutage, Maintenance }
internal enum UpdateDueVerdict { NeverChecked, Overdue, RecentlyChecked, DeclinedByUser, UpdaterNotInstalled }
