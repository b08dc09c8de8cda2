/*
 * The folder this PC keeps the shop's files in: pos.db, its key and the local backups live beside
 * the program.
 */
using System;

namespace pos_app.Shared.Services;

public static class AppPaths
{
    public static string DataFolder => AppDomain.CurrentDomain.BaseDirectory;
}
