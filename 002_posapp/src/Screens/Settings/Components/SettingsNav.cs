/*
 * Defines two attached properties for navigation items: an Icon string and a GroupStart flag that
 * marks the first item of a group. HideSections removes tabs whose string header appears in the
 * hidden list. When a removed tab carried GroupStart, the flag moves to the next tab that is kept.
 * If the first remaining tab ends up with the flag, the flag is cleared, so the list never opens
 * with a separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Components
{
    /// <summary>
    /// خصائص قائمة تنقّل الإعدادات المرتّبة في مجموعات: رمز لكل بند وفاصل قبل أول
    /// بند من كل مجموعة — لا مكتبة رموز ولا شريحة في الاعتماديات.
    /// الفاصل خاصية مرفقة على العنصر لا بيانات تُكرَّر مع كل تبويب.
    /// </summary>
    public static class SettingsNav
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached("Icon", typeof(string),
                typeof(SettingsNav), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty GroupStartProperty =
            DependencyProperty.RegisterAttached("GroupStart", typeof(bool),
                typeof(SettingsNav), new PropertyMetadata(false));

        public static string GetIcon(DependencyObject element) => (string)element.GetValue(IconProperty);
        public static void SetIcon(DependencyObject element, string value) => element.SetValue(IconProperty, value);

        public static bool GetGroupStart(DependencyObject element) => (bool)element.GetValue(GroupStartProperty);
        public static void SetGroupStart(DependencyObject element, bool value) => element.SetValue(GroupStartProperty, value);

        /// <summary>ترويسات التبويبات المخفيّة.</summary>
        internal static readonly IReadOnlyList<string> Hidden = new[] { "الهاتف", "الدفع الإلكتروني" };

        /// <summary>يحذف تبويبات الترويسة المخفيّة من قائمة منظّمة مجمَّدة، فينتقل الفاصل إلى المجموعة التي تليها.</summary>
        internal static void HideSections(ItemsControl list, IReadOnlyCollection<string> hidden)
        {
            // Holds a separator waiting to be passed on. If a flagged hidden tab has no kept tab
            // after it, its flag is dropped.
            bool groupStart = false;
            // نسخة: الحذف من المجموعة الموضوعة عليها
            foreach (var tab in list.Items.OfType<TabItem>().ToList())
            {
                // Only string headers are matched, and only by exact text; tabs with other header
                // types are always kept.
                if (tab.Header is string h && hidden.Contains(h))
                {
                    // Using |= keeps the flag across several hidden tabs in a row. For A, B
                    // (GroupStart, hidden), C, the flag moves to C.
                    groupStart |= GetGroupStart(tab);
                    list.Items.Remove(tab);
                }
                else if (groupStart)
                {
                    // The flag is handed over once, then cleared, so only the first kept tab after
                    // the removed ones receives it.
                    SetGroupStart(tab, true);
                    groupStart = false;
                }
            }
            // مجموعة لا تفتتح بخطّ
            if (list.Items.Count > 0 && list.Items[0] is TabItem first && GetGroupStart(first))
                SetGroupStart(first, false);
        }
    }
}
