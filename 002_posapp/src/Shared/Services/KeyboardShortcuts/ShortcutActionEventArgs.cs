/*
 * Carries the shortcut action IKeyboardShortcutsService.ActionRequested asks the host window to
 * perform.
 */
using System;

namespace pos_app.Shared.Services.KeyboardShortcuts
{
    /// <summary>The action a shortcut asks the host window to perform.</summary>
    public sealed class ShortcutActionEventArgs : EventArgs
    {
        public ShortcutActionEventArgs(ShortcutAction action) => Action = action;

        public ShortcutAction Action { get; }
    }
}
