namespace RunBudgieBackupFile
{
    public partial class BackupRunner
    {
    }
}

// ----------------------------------------------------------------- pre-run validation model
namespace RunBudgieBackupFile
{
    public class ValidationResult
    {
        public int StepNumber;
        public string TaskName = "";
        public ValidationSeverity Severity;
        public string Message = "";

        // What the user can actually DO about the problem, as a short tail. Empty when no
        // action exists. Rendered as a "How to fix:" block by ToString.
        public string FixHint = "";

        public override string ToString()
        {
            string prefix = $"[{Severity}]";
            // A StepNumber of 0 or less omits the "Step N" prefix, which marks results that belong
            // to no particular step.
            string where = StepNumber > 0 ? $"Step {StepNumber} " : "";
            // The fix hint goes on its own indented line, and only when it is non-empty. A null
            // FixHint would throw here.
            return $"{prefix} {where}{TaskName}: {Message}"
                + (FixHint.Length > 0 ? Environment.NewLine + "      ➤ How to fix: " + FixHint : "");
        }
    }

    public class ValidationReport
    {
        public List<ValidationResult> Results = new List<ValidationResult>();

        /// <summary>
        /// A plain field that callers fill in. Nothing in this class computes it from Results.
        /// </summary>
        public long TotalCopyBytes;

        /// <summary>
        /// Both flags are false when Results is empty, and both can be true at once.
        /// </summary>
        public bool HasErrors => Results.Any(r => r.Severity == ValidationSeverity.Error);
        public bool HasWarnings => Results.Any(r => r.Severity == ValidationSeverity.Warning);
    }
}
