/*
 * Supplies the HKCU root used by registry code, which tests can replace with another key through
 * SetOverrideForTests.
 */
using Microsoft.Win32;

namespace BudgieBackupSysTray
{
    internal static class RegistryRoot
    {
        private static RegistryKey? _testOverride;

        public static RegistryKey HKCU => _testOverride ?? Registry.CurrentUser;

        internal static void SetOverrideForTests(RegistryKey root)
        {
            _testOverride = root;
        }
    }
}
