using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text.Json;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// One machine value the repair looks at and what happened to it.
    /// Display strings only.
    /// </summary>
    internal sealed class RegistryRepairItem
    {
        /// <summary>Human label for the value — "Application Program Folder", "Service EXE Path".</summary>
        public required string Label { get; init; }

        /// <summary>The registry value name (<c>APF</c>, <c>STrayEXE</c>, ...).</summary>
        public required string ValueName { get; init; }

        /// <summary>
        /// The result of the repair for this value, shown next to Was and Reason.
        /// </summary>
        public required RegistryRepairOutcome Outcome { get; init; }

        /// <summary>The value as it was before the repair, if any.</summary>
        public string? Was { get; init; }

        /// <summary>Why the value was considered unusable, if it was.</summary>
        public string? Reason { get; init; }

        /// <summary>The default value the repair uses for this entry.</summary>
        public required string Default { get; init; }
    }
}
