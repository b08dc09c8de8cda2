/*
 * Routes keystrokes from the sales search box through a two-state machine, Idle and Pending, which
 * decides whether a lone digit becomes a quantity-editor draft or goes back into the search text.
 * The first digit under an open gate is buffered and arms the timer. A second digit or any other
 * text then flushes the buffer to search, while Enter or the timer opens the editor. Every exit
 * from Pending goes through Finish or OnCancel, both of which empty the buffer, so each returned
 * Text belongs to exactly one window.
 */
using System.Text;

namespace pos_app.Screens.Sales;

/// <summary>
/// Pure logic for the Arabic quick-adjust input: a single digit opens a short timer window
/// instead of being sent to the search box; if another digit arrives in time it's
/// always a fresh search (never a quantity editor); if nothing else arrives, the
/// quantity editor opens with the captured draft.
///
/// Kept free of WPF/EF dependencies so it can be unit tested directly.
/// </summary>
public sealed class QuantityKeyRouter
{
 public enum ActionKind
 {
 /// <summary>Do nothing (idle, not pending gate, etc.).</summary>
 None,
 /// <summary>Stash &amp; Handled=true &amp; restart the timer window; buffer now contains this digit.</summary>
 SwallowAndArmTimer,
 /// <summary>Restore buffered text to the search box and move caret to end. Buffer already contains everything typed.</summary>
 FlushToSearch,
 /// <summary>Timer elapsed or Enter pressed with an open window: open the editor with this buffered text as the draft. Buffer discarded.</summary>
 OpenEditor,
 }

 /// <summary>
 /// Text carries the buffered characters for the caller to apply, and it is empty for None.
 /// </summary>
 public readonly record struct RouterAction(ActionKind Kind, string Text)
 {
 public static readonly RouterAction None = new(ActionKind.None, "");
 }

 private enum State { Idle, Pending }

 private readonly StringBuilder _buffer = new();
 private State _state = State.Idle;

 public bool IsPending => _state == State.Pending;

 /// <summary>
 /// Called from PreviewTextInput before WPF appends to the search box.
 /// gateOpen = NO editor open &amp; NO modal &amp; search non-empty &amp; results visible.
 /// When NOT gateOpen, this must assume WPF will handle the digit as a normal
 /// search character — so it must not buffer anything (a later non-digit would
 /// otherwise flush that digit into the search box a second time).
 /// </summary>
 public RouterAction OnDigit(char digit, bool gateOpen)
 {
  // Checked before the gate, so a digit arriving inside an open window is still captured even if
  // the gate has since closed. Example: typing '3' then '5' returns SwallowAndArmTimer with "3",
  // then FlushToSearch with "35".
  if (_state == State.Pending)
  {
   _buffer.Append(digit);
   return Finish(ActionKind.FlushToSearch); // second digit always means search, never editor
  }

  if (!gateOpen)
   return RouterAction.None;

  _buffer.Clear();
  _buffer.Append(digit);
  _state = State.Pending;
  return new RouterAction(ActionKind.SwallowAndArmTimer, _buffer.ToString());
 }

 /// <summary>
 /// Called when WPF is about to commit a non-digit character to the search box
 /// (e.g. space, letter). Appends it to the buffer and flushes the whole buffer
 /// back to the search UI so nothing is lost.
 /// </summary>
 public RouterAction OnNonDigitText(string text)
 {
  // Outside a window the router leaves the text for WPF to insert as usual.
  if (_state != State.Pending)
   return RouterAction.None;
  _buffer.Append(text);
  return Finish(ActionKind.FlushToSearch);
 }

 /// <summary>
 /// Enter pressed. If the window is open, commit the buffer as the editor draft.
 /// (If no window is open, caller falls through to its normal Enter-submit-sale logic.)
 /// </summary>
 public RouterAction OnEnter()
 {
  if (_state != State.Pending)
   return RouterAction.None;
  return Finish(ActionKind.OpenEditor);
 }

 /// <summary>Dispatcher timer elapsed; open the editor with whatever is buffered.</summary>
  public RouterAction OnTimerElapsed()
  {
   if (_state != State.Pending)
   return RouterAction.None;
  return Finish(ActionKind.OpenEditor);
  }

  /// <summary>Caller invokes this when the pending gate no longer holds.</summary>
 public RouterAction OnCancel()
  {
   // Drops the buffered digits without flushing them, and the caller gets None, so a swallowed
   // digit is discarded rather than restored to search.
   _state = State.Idle;
   _buffer.Clear();
   return RouterAction.None;
  }

 /// <summary>
 /// State returns to Idle and the buffer is emptied before returning, so the next digit starts a
 /// new window and the caller receives the only copy of the text.
 /// </summary>
 private RouterAction Finish(ActionKind kind)
 {
 _state = State.Idle;
 var text = _buffer.ToString();
 _buffer.Clear();
 return new RouterAction(kind, text);
 }
}
