/*
 * Rewrites the current-shift phrase in a dialog's TextBlocks so it names a given user, by walking
 * the dialog's logical tree.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    /// <summary>
    /// عنوان حوار تفاصيل التشغيلة عند فتحه بعد الإقفال.
    /// Heading for treasury *details* dialogs opened after a close.
    /// </summary>
    internal static class TreasuryDetailsHeading
    {
        public const string CurrentShift = "في الوردية الحالية";

        /// <summary>
        /// يُبدِّل «في الوردية الحالية» في نصوص الحوار بوردية المستخدم المعطى قبل العرض.
        /// </summary>
        public static void ForShift(Window dialog, string userName)
        {
            // Recursive depth-first walk; only TextBlocks whose Text contains the phrase change,
            // and children that are not DependencyObjects, such as plain strings, end the
            // recursion.
            void Walk(object node)
            {
                if (node is TextBlock tb)
                {
                    if (tb.Text?.Contains(CurrentShift) == true)
                        tb.Text = tb.Text.Replace(CurrentShift, $"في وردية «{userName}»");
                }
                if (node is DependencyObject d)
                    foreach (var child in LogicalTreeHelper.GetChildren(d))
                        Walk(child);
            }

            // After one call the phrase is gone, so a second call on the same dialog finds nothing
            // to replace.
            dialog.ApplyTemplate();
            Walk(dialog);
        }
    }
}
