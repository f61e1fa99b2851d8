using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>What a favourite is a favourite <i>of</i>: saved folders or saved files.</summary>
internal enum FavKind { Folders, Files }

/// <summary>Result of trying to remember something that isn't already saved.</summary>
internal enum FavAddResult { Added, AlreadySaved, Invalid, SaveFailed }

/// <summary>What the tray is doing about a folder's figures.</summary>
internal enum FavFolderScanState { Pending, Scanning, Done, Failed, Missing }
