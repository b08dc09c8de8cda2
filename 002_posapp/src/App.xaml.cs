/*
 * The application: holds what the whole program shares (the DI container, the logged-in user, the
 * database engine, whether the main window is up) and starts the program. The start itself runs in
 * App.Startup.cs (splash, database choice and upgrade, licence, login, main window), and the
 * container is filled by AppServices.
 */
using System;
using System.Windows;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Services;

namespace pos_app;

public partial class App : Application
{
    /// <summary>
    /// The root container, built once the database is known. Null until then, so code that can run
    /// before (or without) it checks for null.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; set; }

    private static User? _currentUser;

    /// <summary>
    /// The logged-in user, or null when login is off (or after logout). Setting another user
    /// raises UserSessionEvents.CurrentUserChanged.
    /// </summary>
    public static User? CurrentUser
    {
        get => _currentUser;
        set
        {
            if (ReferenceEquals(_currentUser, value)) return;
            _currentUser = value;
            UserSessionEvents.RaiseCurrentUserChanged();
        }
    }

    /// <summary>True once the main window is shown; from then on events are marshalled to the UI thread.</summary>
    public static bool IsMainWindowReady { get; set; }

    /// <summary>"SqlServer" or "SQLite" once the configuration is read; null before.</summary>
    public static string? CurrentDatabaseType { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RunStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RunExit(e);
        base.OnExit(e);
    }

    /// <summary>The start of the program, in App.Startup.cs.</summary>
    partial void RunStartup(StartupEventArgs e);

    /// <summary>What stops with the program, in App.Startup.cs.</summary>
    partial void RunExit(ExitEventArgs e);
}
