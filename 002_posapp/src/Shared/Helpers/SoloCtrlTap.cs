/*
 * Detects a Ctrl key pressed and released alone within MaxHoldMs. A Ctrl press arms the detector
 * and records its timestamp. Any other key press, or a mouse press or wheel, disarms it. The Ctrl
 * release reports whether the detector was still armed and the hold was short enough. Attach wires
 * key presses and mouse events, but the owner must still forward key releases through OnKeyUp.
 */
using System.Windows;
using System.Windows.Input;

namespace pos_app.Shared.Helpers;

/// <summary>
/// يكتشف نقرة Ctrl منفردة: ضغط ثم إفلات خلال <see cref="MaxHoldMs"/> دون أيّ
/// مفتاح آخر بينهما، ودون نقر أو تدوير بالفأرة.
/// </summary>
public sealed class SoloCtrlTap
{
    /// <summary>أطول ضغطة على Ctrl تُعدّ نقرة منفردة، بالمللي ثانية.</summary>
    public const int MaxHoldMs = 2000;

    private bool _armed;
    private int _downAt;

    /// <summary>Ctrl الأيسر أو الأيمن.</summary>
    public static bool IsCtrl(Key key) => key is Key.LeftCtrl or Key.RightCtrl;

    /// <summary>
    /// الرمز الفعلي للضغطة: مفاتيح النظام تصل بـ <see cref="Key.System"/> والرمز
    /// الأصلي في SystemKey.
    /// </summary>
    public static Key ActualKey(KeyEventArgs e) =>
        e.Key == Key.System ? e.SystemKey : e.Key;

    /// <summary>
    /// يسجّل المراقب على جذر النافذة، حتى للأحداث المعالَجة: أيّ مفتاح آخر،
    /// أو نقر الفأرة أو تدويرها، يلغي النقرة الجارية.
    /// </summary>
    public void Attach(UIElement root)
    {
        // Passing true registers for handled events too, so keys consumed by child controls still
        // disarm the tap.
        root.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(
            (_, e) => OnKeyDown(ActualKey(e), e.Timestamp, e.IsRepeat)), true);
        root.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, _) => Cancel()), true);
        root.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, _) => Cancel()), true);
    }

    /// <summary>هل كان هذا الإفلات نقرة Ctrl منفردة؟</summary>
    public bool OnKeyUp(KeyEventArgs e) => OnKeyUp(ActualKey(e), e.Timestamp);

    /// <summary>
    /// الضغط المكرّر (الكبس المتواصل) لا يجدّد وقت البدء.
    /// </summary>
    public void OnKeyDown(Key key, int timestamp, bool isRepeat)
    {
        if (!IsCtrl(key)) { _armed = false; return; }
        // Auto-repeat while Ctrl is held keeps the first press time, so holding past the limit
        // fails even while repeats keep arriving.
        if (isRepeat) return;
        _armed = true;
        _downAt = timestamp;
    }

    /// <summary>يلغي النقرة الجارية.</summary>
    public void Cancel() => _armed = false;

    public bool OnKeyUp(Key key, int timestamp)
    {
        if (!IsCtrl(key)) return false;
        bool fire;
        // The hold must be non-negative and at most 2000 ms. Pressed at 1000 and released at 2500,
        // it fires; released at 3100, it does not.
        if (_armed) { var held = timestamp - _downAt; fire = held >= 0 && held <= MaxHoldMs; }
        else fire = false;
        // Disarming on every Ctrl release means one press can fire at most once.
        _armed = false;
        return fire;
    }
}
