/*
 * A scaling guard turned off: Enabled is false and AllowRun returns true, whatever quiet is.
 */
namespace BudgieBackupSysTray
{
    internal static class ScalingGuard
    {
        internal static readonly bool Enabled = false;

        internal static bool AllowRun(bool quiet = false)
        {
            return true;
        }
    }
}
