/*
 * Holds the fixed build timestamp, parsed once when the class is first used, and the edition and
 * version this build reports to the licence and update servers.
 */
using System;
using System.Globalization;


namespace pos_app;


internal static class BuildInfo
{
    // Parsed with the invariant culture: under ar-SA (Um al-Qura calendar) the current culture
    // would misread the Gregorian date.
    public static readonly DateTime BuildDate = DateTime.Parse("2026-12-04 18:58:30", CultureInfo.InvariantCulture);

    /// <summary>The edition of this PC: "single", "server" or "client" (its deployment mode).</summary>
    public static string Edition() => pos_app.Configuration.DeploymentMode.Current();

    /// <summary>The assembly version as Major.Minor.Build, or "" when it cannot be read.</summary>
    public static string Version()
    {
        var v = typeof(BuildInfo).Assembly.GetName().Version;
        return v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
