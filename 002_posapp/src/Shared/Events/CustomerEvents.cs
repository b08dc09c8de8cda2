/*
 * Broadcasts a customer list change with a null sender and empty args, and moves the call to the
 * WPF dispatcher when raised off the UI thread.
 */
using System;
using System.Windows;
namespace pos_app.Shared.Events;
public static class CustomerEvents
{
    public static event EventHandler CustomersChanged;

    public static void RaiseCustomersChanged()
    {
        // The delegate is copied first, so a handler removed after the null check cannot leave the
        // call with a null delegate.
        var handler = CustomersChanged;
        if (handler == null) return;

        // Off the UI thread the call is queued with BeginInvoke and the raiser does not wait; with
        // no running Application it runs inline.
        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.BeginInvoke(() => handler(null, EventArgs.Empty));
        }
        else
        {
            handler(null, EventArgs.Empty);
        }
    }
}
