/*
 * Signals that the expense records changed, with no details, through the UI-thread dispatcher.
 */
using System;
namespace pos_app.Shared.Events;

/// <summary>
/// بثّ تغيّر سجلّ المصروفات — شاشة المصروفات تستمعه لتُنعش قائمتها
/// تلقائياً كلما تبدّل السجلّ من أيّ مصدر (إضافة من الخزينة، حذف/تعديل من
/// شاشة الإشعارات، …)، فلا يحتاج المستخدم إلى تحديث يدوي.
/// </summary>
public static class ExpenseEvents
{
    /// <summary>
    /// يُطلق بعد حفظ مصروف جديد أو حذفه أو تعديله بنجاح.
    /// لا يوجد دائماً مشترك وقت الحفظ، فهو بثّ عمومي مثل
    /// <see cref="DocumentEvents.DocumentDeleted"/>.
    /// </summary>
    public static event EventHandler? ExpenseChanged;

    /// <summary>
    /// Subscribers get EventArgs.Empty and must reload the whole list, since nothing says which
    /// expense changed.
    /// </summary>
    public static void RaiseExpenseChanged()
    {
        UiEventDispatch.Raise(ExpenseChanged, EventArgs.Empty);
    }
}
