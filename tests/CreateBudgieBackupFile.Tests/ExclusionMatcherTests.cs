/*
 * Checks how compiled exclusion rules match paths: environment variables expand, case and slash
 * direction are ignored, a folder rule covers its subtree, a file rule matches only files, a name
 * pattern tests the last segment, and disabled or blank rules drop out.
 */
using CreateBudgieBackupFile;
using Xunit;

public class ExclusionMatcherTests
{
    private static BackupExclusion Rule(BackupExclusionKind kind, string value, bool enabled = true)
        => new() { Kind = kind.ToString(), Value = value, Enabled = enabled };

    [Fact]
    public void FolderFileAndNameRulesMatchAsTheirKindsSay()
    {
        Environment.SetEnvironmentVariable("BUDGIE_TEST_CACHE", @"C:\Data\Cache");
        var matcher = BackupExclusionMatcher.Compile(
            new[] { Rule(BackupExclusionKind.FolderPath, @"%BUDGIE_TEST_CACHE%\"), Rule(BackupExclusionKind.NamePattern, "*.TMP") },
            new[] { Rule(BackupExclusionKind.FilePath, @"C:\Data\notes.txt"), Rule(BackupExclusionKind.NamePattern, "keep*", enabled: false) });

        Assert.True(matcher.IsExcluded(@"c:\data\cache", true));
        Assert.True(matcher.IsExcluded("C:/Data/Cache/sub/a.doc", false));
        // Cache2 shares the text prefix but is another folder, so a folder rule ends at a
        // separator.
        Assert.False(matcher.IsExcluded(@"C:\Data\Cache2\a.doc", false));
        Assert.True(matcher.IsExcluded(@"C:\Data\notes.txt", false));
        // The same path flagged as a directory is not hit by the file rule.
        Assert.False(matcher.IsExcluded(@"C:\Data\notes.txt", true));
        Assert.True(matcher.IsExcluded(@"D:\x\report.tmp", false));
        // The ".tmp" in a parent folder's name does not count.
        Assert.False(matcher.IsExcluded(@"D:\x.tmp\report.doc", false));
        Assert.False(matcher.IsExcluded(@"D:\x\keep.doc", false));
    }

    [Fact]
    public void NoEnabledRuleLeavesTheMatcherEmpty()
    {
        var matcher = BackupExclusionMatcher.Compile(null, new[] { Rule(BackupExclusionKind.NamePattern, "*", enabled: false), Rule(BackupExclusionKind.FolderPath, "  ") });
        Assert.True(matcher.IsEmpty);
        Assert.False(matcher.IsExcluded(@"C:\anything", true));
    }
}
