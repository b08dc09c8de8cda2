/*
 * Holds the fixed build timestamp, parsed once when the class is first used.
 */
using System;


namespace pos_app;


internal static class BuildInfo
{
    public static readonly DateTime BuildDate = DateTime.Parse("2026-12-04 18:58:30");
}
