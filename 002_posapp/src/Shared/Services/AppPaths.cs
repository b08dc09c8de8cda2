/*
 * The folder this PC keeps the shop's files in: pos.db, its key and the local backups live beside
 * the program.
 */
using System;

namespace pos_app.Shared.Services;

public static class AppPaths
{
    public static string DataFolder => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>The signed record of the edition this PC was set up as (see Shared/Security/ModeFile.cs).</summary>
    public static string ModeFile => System.IO.Path.Combine(DataFolder, "mode.lic");
}
