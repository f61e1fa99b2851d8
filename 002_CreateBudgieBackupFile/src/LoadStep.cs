namespace CreateBudgieBackupFile
{
    internal sealed class LoadStep
    {
        public LoadStepState State;
        public string Name = "";
        public string Detail = "";
        /// <summary>
        /// Starts at -1, which no measured duration of zero or more can equal.
        /// </summary>
        public long ElapsedMs = -1;
    }
}
