using System;
using System.IO;
using AlnoTro.Models;
using Xunit;

namespace AlnoTro.Tests.Settings;

public class AppSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alnotro-settings").FullName;
    private readonly string _oldFile = AppSettings.SettingsFile;

    public AppSettingsTests() => AppSettings.SettingsFile = Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        AppSettings.SettingsFile = _oldFile;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SavedSettingsComeBackOnLoad_ButNotTheSignIn()
    {
        AppSettings.Load();
        var s = AppSettings.Instance;
        s.FGatherICW = false;
        s.Credentials.Add(new DNA_Credential { Company = "FTDNA", Name = "Kit", Username = "B1", Password = "pw" });
        s.UserLevel = "Angel";
        s.Token = "t";
        s.SaveSettings();

        AppSettings.Load();

        var loaded = AppSettings.Instance;
        Assert.NotSame(s, loaded);
        Assert.False(loaded.FGatherICW);
        var c = Assert.Single(loaded.Credentials);
        Assert.Equal(("FTDNA", "Kit", "B1", "pw"), (c.Company, c.Name, c.Username, c.Password));
        Assert.Null(loaded.UserLevel);
        Assert.Null(loaded.Token);
    }

    [Fact]
    public void CorruptFileLoadsDefaults()
    {
        File.WriteAllText(AppSettings.SettingsFile, "{ \"FGatherICW\": false, \"Credentials\": [ {");

        AppSettings.Load();

        Assert.True(AppSettings.Instance.FGatherICW);
        Assert.Empty(AppSettings.Instance.Credentials);
        Assert.Equal("", AppSettings.Instance.DBFolder);
    }

    [Fact]
    public void CleanupRemovesOnlyOldLogsBesideTheSettings()
    {
        File.WriteAllText(Path.Combine(_dir, "AlnoTro.log"), "old");
        Directory.CreateDirectory(Path.Combine(_dir, "Logs"));
        var today = Path.Combine(_dir, "Logs", "app-2025-01-02.log");
        File.WriteAllText(today, "new");
        new AppSettings().SaveSettings();

        AppSettings.CleanupLegacyLogFiles();

        Assert.False(File.Exists(Path.Combine(_dir, "AlnoTro.log")));
        Assert.True(File.Exists(today));
        Assert.True(File.Exists(AppSettings.SettingsFile));
    }
}
