/*
 * Checks that a Configuration written by Serialize reads back the same through Deserialize, and
 * that reading a file that is not there gives null and logs an error.
 */
using System.IO;
using SendEncrypted;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigurationTests
{
    [Fact]
    public void SerializeThenDeserializeKeepsWarningDlg()
    {
        string file = Path.GetTempFileName();
        Configuration.Serialize(file, new Configuration { WarningDlg = false });

        Assert.False(Configuration.Deserialize(file).WarningDlg);
    }

    [Fact]
    public void DeserializeOfAMissingFileReturnsNullAndLogsTheError()
    {
        // Points the static log at a new, empty temp file, so the Contains check below sees only
        // what this call wrote.
        LogThis.Log.LogPath = Path.GetTempFileName();

        Assert.Null(Configuration.Deserialize(Path.Combine(Path.GetTempPath(), "missing.config")));
        Assert.Contains("[error] Exception: Error loading config file", File.ReadAllText(LogThis.Log.LogPath));
    }
}
