namespace CreateBudgieBackupFile
{
    /// <summary>One program from the Windows "Apps &amp; features" (Uninstall) registry list.</summary>
    internal sealed class InstalledProduct
    {
        public string DisplayName { get; set; } = "";
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
        public string MainExecutablePath { get; set; }
        /// <summary>The registry key it was read from.</summary>
        public string Source { get; set; } = "";
    }
}
