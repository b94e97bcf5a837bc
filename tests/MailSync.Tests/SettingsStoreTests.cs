namespace MailSync.Tests;

// The only test that changes XDG_DATA_HOME in this process; the others use their own database files.
public class SettingsStoreTests
{
    [Fact]
    public void SaveThenLoadRoundTrips_AndUnreadableFilesLoadAsEmpty()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        SettingsStore.Save(new MailSettings { AccountName = "someone@example.com" });
        Assert.Equal("someone@example.com", SettingsStore.Load().AccountName);

        foreach (var text in new[] { "not json", "null" })
        {
            File.WriteAllText(AppPaths.SettingsPath, text);
            Assert.Equal("", SettingsStore.Load().AccountName);
        }
    }
}
