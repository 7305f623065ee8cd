using System;
using System.Collections.Generic;
using System.IO;
using AlnoTro.Logging;
using AlnoTro.Models;
using DNAParse.Gather;
using Newtonsoft.Json;

namespace AlnoTro;

/// <summary>
/// The user's settings, one object for the whole program (<see cref="Instance"/>), kept as JSON
/// in <see cref="SettingsFile"/>. <see cref="Load"/> reads the file at startup and
/// <see cref="SaveSettings"/> writes every persisted property back.
/// The sign-in state (Token, UserLevel, CanSchedule, MaxQueue) is set by the login page on each
/// run and is never written to the file.
/// </summary>
public class AppSettings
{
    private static readonly object SaveLock = new();

    private static readonly JsonSerializerSettings ReadSettings = new()
    {
        // A null in the file keeps the default, so a list or text the code reads stays usable.
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    /// <summary>The settings in use; replaced by <see cref="Load"/>.</summary>
    public static AppSettings Instance { get; private set; } = new();

    /// <summary>
    /// The settings file: settings.json in the program's data folder
    /// (%LOCALAPPDATA%/AlnoTro, the default database folder too). Tests point it elsewhere.
    /// Create: where the local app data folder doesn't exist yet (a new Linux profile), it is
    /// made, so this and the other paths under it don't fall back to the working directory.
    /// </summary>
    public static string SettingsFile { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "AlnoTro", "settings.json");

    /// <summary>
    /// Reads <see cref="SettingsFile"/> into <see cref="Instance"/>. A missing or unreadable file
    /// gives the defaults; an unreadable one is logged and replaced at the next save.
    /// </summary>
    public static void Load()
    {
        var settings = new AppSettings();
        try
        {
            if (File.Exists(SettingsFile))
                settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsFile), ReadSettings)
                           ?? new AppSettings();
        }
        catch (Exception ex)
        {
            settings = new AppSettings();
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Config,
                $"Could not read the settings file {SettingsFile}; defaults are used", "AppSettings.Load");
        }

        Instance = settings;
    }

    /// <summary>Writes these settings to <see cref="SettingsFile"/>, creating its folder.</summary>
    public void SaveSettings()
    {
        lock (SaveLock)
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingsFile))!);
            // Written beside the file and moved over it, so a failed write never leaves half a file.
            var temp = SettingsFile + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, SettingsFile, overwrite: true);
        }
    }

    /// <summary>
    /// Deletes the log files older versions wrote straight into the data folder (*.log beside
    /// the settings file). Today's logs are in its Logs subfolder (Logs/app-yyyy-MM-dd.log, see
    /// NLog.config) and are left alone. A file that can't be deleted is skipped.
    /// </summary>
    public static void CleanupLegacyLogFiles()
    {
        try
        {
            var dataFolder = Path.GetDirectoryName(Path.GetFullPath(SettingsFile));
            if (dataFolder == null || !Directory.Exists(dataFolder)) return;
            foreach (var file in Directory.GetFiles(dataFolder, "*.log", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Config,
                        $"Could not delete the old log file {file}: {ex.Message}", "CleanupLegacyLogFiles");
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Config,
                $"Could not clean up old log files: {ex.Message}", "CleanupLegacyLogFiles");
        }
    }

    // ---- Database ----
    /// <summary>Folder of the database; empty until MainView sets the data folder.</summary>
    public string DBFolder { get; set; } = string.Empty;
    /// <summary>Database file name; empty until MainView sets AlnoTro.db.</summary>
    public string DBName { get; set; } = string.Empty;
    public bool initDB { get; set; }

    // ---- Program and account ----
    public string OS { get; set; }
    public string Version { get; set; }
    public string DGUser { get; set; }
    public string DGPass { get; set; }
    public bool RememberMe { get; set; }
    public bool Anon { get; set; }
    public string WikiTreeId { get; set; }
    public string AcceptedPolicyVersion { get; set; }

    // Sign-in state, set by the login page on each run; not saved.
    [JsonIgnore] public string Token { get; set; }
    [JsonIgnore] public string UserLevel { get; set; }
    [JsonIgnore] public bool CanSchedule { get; set; }
    [JsonIgnore] public int MaxQueue { get; set; }

    // ---- Options (Settings page) ----
    public bool SendDiagnostics { get; set; }
    public bool EnableBetaUpdates { get; set; }
    public bool LowPowerBrowser { get; set; }
    public bool NotifyEnabled { get; set; }
    public string NotifyEmail { get; set; } = string.Empty;
    public string NotifyChannel { get; set; } = "stable";
    public bool IsCompareTipDisplayed { get; set; } = true;

    // ---- Getting started checklist ----
    public bool OnboardingChecklistDismissed { get; set; }
    public bool OnboardingFirstGatherDone { get; set; }
    public bool OnboardingFirstGatherSynced { get; set; }
    public bool OnboardingViewedMatches { get; set; }
    public bool OnboardingViewedMatchesSynced { get; set; }
    public bool OnboardingRanCluster { get; set; }
    public bool OnboardingRanClusterSynced { get; set; }

    // ---- Vendor sign-ins ----
    public List<DNA_Credential> Credentials { get; set; } = new();
    /// <summary>The FTDNA sign-in remembered by the FTDNA gather page.</summary>
    public DNA_Credential FtdnaCredential { get; set; }
    // Single sign-ins of older versions; MainView moves them into Credentials.
    public string AUsername { get; set; }
    public string APassword { get; set; }
    public string MUsername { get; set; }
    public string MPassword { get; set; }
    public string GUsername { get; set; }
    public string GPassword { get; set; }
    public string TUsername { get; set; }
    public string TPassword { get; set; }
    public string FUsername { get; set; }
    public string FPassword { get; set; }
    public bool FRememberMe { get; set; }

    // ---- Ancestry gather ----
    public bool AAutoReport { get; set; }
    public bool AGatherSegmentInfo { get; set; } = true;
    public bool AGatherICW { get; set; }
    public bool AGatherTree { get; set; } = true;
    public bool AGatherEthnicity { get; set; }
    public bool AForceRefresh { get; set; }
    public int ARefreshDaysThreshold { get; set; } = 365;
    // Where a paused Ancestry gather stopped; page 0 or no filter means nothing to resume.
    public string ALastGatherFilter { get; set; }
    public int ALastGatherPage { get; set; }
    public int ALastGatherTotalPages { get; set; }
    public string ALastGatherKitGuid { get; set; }
    // Browser gather page (Ancestry processor)
    public IcwSetting SelectedICWOption { get; set; }
    public int GatherDelayInSeconds { get; set; } = 10;
    public bool GatherTree { get; set; } = true;
    public bool GatherEthnicity { get; set; }

    // ---- FTDNA gather ----
    public bool FAutoReport { get; set; }
    public bool FGatherChromosome { get; set; } = true;
    public bool FGatherICW { get; set; } = true;
    public bool FGatherTree { get; set; } = true;

    // ---- GEDmatch gather ----
    public bool GAutoReport { get; set; }
    public bool GGatherChromosome { get; set; } = true;
    public bool GGatherICW { get; set; }
    public bool GGatherTriag { get; set; }
    public bool GGatherTree { get; set; } = true;

    // ---- MyHeritage gather ----
    public bool MAutoReport { get; set; }
    public bool MGatherChromosome { get; set; }
    public bool MGatherICW { get; set; }
    public bool MGatherTriag { get; set; }
    public bool MGatherTree { get; set; }
    public bool MGatherFTDNATrees { get; set; }

    // ---- 23andMe gather ----
    public bool TAutoReport { get; set; }
    public bool TGatherChromosome { get; set; }
    public bool TGatherICW { get; set; }
    public bool TGatherHaplogroup { get; set; }
    public bool TGatherAncestryComposition { get; set; }
    public bool TGatherFamilyTree { get; set; }
    public bool TGatherTriag { get; set; }
}
