/*
 * ShouldRemoveLine is a pure test over four focus flags. FocusedElement finds the focused element,
 * first from keyboard focus and then from the logical focus of the enclosing window.
 */
using System.Windows;
using System.Windows.Input;

namespace pos_app.Shared.Helpers;

/// <summary>
/// [Delete في شاشة البيع] — سطر الفاتورة يُحذف بزرّ الحذف **بعد اختياره**.
/// </summary>
public static class LineDeleteKeyRule
{
    /// <summary>
    /// يُحذف السطر المختار إذا كان شريط البحث مُركَّزاً وفارغاً، أو لم يكن التركيز في حقل نصّ.
    /// </summary>
    public static bool ShouldRemoveLine(
        bool searchBoxFocused, bool searchTextEmpty, bool focusInTextBox, bool hasSelectedLine)
        => hasSelectedLine && ((searchBoxFocused && searchTextEmpty) || !focusInTextBox);

    /// <summary>
    /// العنصر المُركَّز — من لوحة المفاتيح (<see cref="Keyboard.FocusedElement"/>) أولاً،
    /// وإلا فالتركيز المنطقيّ (<see cref="FocusManager.GetFocusedElement"/>) لنافذة العنصر
    /// (<see cref="Window.GetWindow"/>).
    /// </summary>
    public static IInputElement FocusedElement(DependencyObject within)
    {
        var local = Keyboard.FocusedElement;
        if (local is not null) return local;

        // Window.GetWindow gives null when the element is not inside a window, and FocusedElement
        // then returns null instead of querying FocusManager.
        var window = Window.GetWindow(within);
        return window == null ? null : FocusManager.GetFocusedElement(window);
    }
}
