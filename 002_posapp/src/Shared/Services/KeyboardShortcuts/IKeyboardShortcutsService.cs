/*
 * Contract for keyboard navigation gated by the user's screen permissions. Navigation calls raise
 * NavigationRequested only for allowed targets, and shortcuts that need the host window raise
 * ActionRequested. UpdatePermissions re-reads the rights these checks depend on.
 */
using System;

namespace pos_app.Shared.Services.KeyboardShortcuts
{
    /// <summary>Keyboard shortcuts and screen navigation by permission.</summary>
    public interface IKeyboardShortcutsService
    {
        /// <summary>Raised when a requested navigation target is allowed.</summary>
        event EventHandler<string>? NavigationRequested;

        /// <summary>Raised when an application shortcut needs the host window to act.</summary>
        event EventHandler<ShortcutActionEventArgs>? ActionRequested;

        /// <summary>
        /// Screens are named by string, the same names that CanAccessScreen takes and
        /// NavigationRequested carries.
        /// </summary>
        void NavigateToNextScreen(string currentScreen);
        void NavigateToPreviousScreen(string currentScreen);
        void NavigateTo(string screenName);

        /// <summary>Whether the user may open this screen.</summary>
        bool CanAccessScreen(string screenName);

        void ExecuteAction(ShortcutAction action);

        /// <summary>The next screen in order that the user may open, or null.</summary>
        string? GetNextAllowedScreen(string currentScreen);

        /// <summary>The previous screen in order that the user may open, or null.</summary>
        string? GetPreviousAllowedScreen(string currentScreen);

        /// <summary>Re-reads the permissions of the logged-in user.</summary>
        void UpdatePermissions();
    }
}
