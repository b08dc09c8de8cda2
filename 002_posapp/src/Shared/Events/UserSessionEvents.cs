/*
 * Raised when the logged-in user changes (login, logout, switch of user), by the setter of
 * App.CurrentUser. Subscribers re-read the permissions of the new user; the handler may run on
 * any thread.
 */
using System;

namespace pos_app.Shared.Events;

public static class UserSessionEvents
{
    public static event Action? CurrentUserChanged;

    public static void RaiseCurrentUserChanged() => CurrentUserChanged?.Invoke();
}
