/*
 * Holds the cash-count card, with one row for each denomination loaded from
 * CashDenominationsStore. The total, the piece count and the error flag are recomputed from the
 * rows each time they are read. An edit mode swaps the counting card for a denomination editor
 * whose add, remove, move and reset actions change Rows, save the value list straight back to the
 * store and refresh each row's edit-button state. Total and the values built on it are computed,
 * not stored, so Recalculate must run whenever rows or counts change for bound views to re-read
 * them.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using pos_app.Shared.Base;
using RelayCommand = pos_app.Shared.Base.RelayCommand;

namespace pos_app.Screens.Treasury;

/// <summary>
/// بطاقة عدّ النقد في نافذة الصندوق النقدي: كلّ فئة نقدية في صفّ، والعدد
/// في خانة، والمجموع حاصل جمع مساهمات الصفوف. الفئات قابلة للتعديل من
/// الواجهة نفسها: زرّ ‎«✎ تعديل الفئات»‎ يفتح بطاقة ثانية تُحذَف منها
/// فئاتٌ أو يُضاف إليها فئات، وكلّ تعديل يُخزَّن محلّيًّا فورًا
/// (<see cref="CashDenominationsStore"/>). القيم بالدينار (1 دينار = 1000
/// درهم).
/// </summary>
public sealed class CashCountViewModel : BaseViewModel
{
    /// <summary>صفوف فئات العدّ النقدي بالترتيب المحفوظ (20، 10، 5، 1
    /// افتراضيًّا، قابلةً للتعديل وحفظها بين الجلسات).</summary>
    public ObservableCollection<CashCountRow> Rows { get; } = new();

    private bool _isEditing;
    private string _newDenominationText = string.Empty;
    private string _addError = string.Empty;

    /// <summary>تحميل الفئات المحفوظة أو الافتراضية (20، 10، 5، 1)،
    /// وأوامر التعديل: فتح/إغلاق بطاقة الفئات، وإضافة فئة، واستعادة
    /// الافتراضية.</summary>
    public CashCountViewModel()
    {
        // Load falls back to the defaults when the file is missing, unreadable or yields nothing
        // valid, so the card always starts with at least one row.
        foreach (var v in CashDenominationsStore.Load())
        {
            // Each row is given this view model along with its value.
            Rows.Add(new CashCountRow(this, v));
        }

        ToggleEditCommand = new RelayCommand(() => IsEditing = !IsEditing);
        AddDenominationCommand = new RelayCommand(AddDenomination);
        ResetDenominationsCommand = new RelayCommand(ResetDenominations);
        // Rows are filled before this call, so every loaded row raises its edit state against the
        // full list.
        RefreshEditState();
    }

    /// <summary>مجموع النقد على الصفوف كلّها.</summary>
    public decimal Total => Rows.Sum(r => r.Subtotal);

    /// <summary>المجموع للعرض في الجمع: رقمان بعد الفواصل.</summary>
    public string TotalDisplay => Total.ToString("N2");

    /// <summary>المجموع نصًّا بلا فواصل آلاف.</summary>
    public string TotalText => Total.ToString("0.###");

    /// <summary>هل في أيّ صفّ خطأٌ الآن؟</summary>
    public bool HasErrors => Rows.Any(r => r.HasError);

    /// <summary>عدد القطع النقدية جميعها، لا عدد الفئات.</summary>
    public int Pieces => Rows.Sum(r => r.Count);

    /// <summary>زرّ تعديل الفئات (فتح/إغلاق بطاقة التعديل).</summary>
    public ICommand ToggleEditCommand { get; }

    /// <summary>زرّ إضافة فئة جديدة.</summary>
    public ICommand AddDenominationCommand { get; }

    /// <summary>زرّ استعادة الفئات الافتراضية (20، 10، 5، 1).</summary>
    public ICommand ResetDenominationsCommand { get; }

    /// <summary>هل بطاقة تعديل الفئات مفتوحة؟ تبديلها يُعيد ضبط مربّع
    /// الإضافة وخطأها، ويُؤذن بمفتاحَي <c>IsCounting</c>/<c>EditButtonText</c>.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (SetProperty(ref _isEditing, value))
            {
                OnPropertyChanged(nameof(IsCounting));
                OnPropertyChanged(nameof(EditButtonText));
                // Clearing the add box on every open or close keeps a half-typed value from
                // carrying into the next editing session.
                NewDenominationText = string.Empty;
                AddError = string.Empty;
            }
        }
    }

    /// <summary>بطاقة العدّ مرئيةٌ عندما يكون التعديل مغلَقًا.</summary>
    public bool IsCounting => !_isEditing;

    /// <summary>نصّ زرّ تعديل الفئات: ‎«✎ تعديل الفئات»‎ في وضع العدّ،
    /// و⁠«✓ تمّ» فوق بطاقة التعديل.</summary>
    public string EditButtonText => _isEditing ? "✓ تمّ" : "✎ تعديل الفئات";

    /// <summary>قيمة الفئة الجديدة كما كتبها المستخدم (بالدينار، أو «نصف»
    /// و«ربع»). تغييرها يُزيل رسالة الخطأ.</summary>
    public string NewDenominationText
    {
        get => _newDenominationText;
        set
        {
            if (SetProperty(ref _newDenominationText, value))
            {
                AddError = string.Empty;
            }
        }
    }

    /// <summary>رسالة خطأ إضافة فئة جديدة، فارغة إن لم يوجد خطأ — تزول بمجرّد
    /// الكتابة. يُؤذن بمفتاحَي <c>AddError</c>/<c>HasAddError</c>.</summary>
    public string AddError
    {
        get => _addError;
        private set
        {
            if (SetProperty(ref _addError, value))
            {
                OnPropertyChanged(nameof(HasAddError));
            }
        }
    }

    /// <summary>خطأٌ ظاهرٌ قرب مربّع الإضافة الآن؟</summary>
    public bool HasAddError => _addError.Length > 0;

    /// <summary>إضافة فئة جديدة من <see cref="NewDenominationText"/>: تُدرَج
    /// قبل أوّل فئة لا تزيد عليها وتُحفَظ فورًا في المتجر. القيمة الصالحة:
    /// موجبةٌ حتّى 1000 دينار، بثلاث منازل عشرية على الأكثر.</summary>
    internal void AddDenomination()
    {
        // Parse returns null with a message on bad input, so the pattern test below both rejects
        // and unwraps the value in one step.
        var rounded = CashDenominationsStore.Parse(NewDenominationText, out var error);
        if (rounded is not decimal v)
        {
            AddError = error;
            return;
        }

        // Duplicates are found by decimal equality, so 0.5 and 0.500 count as the same
        // denomination.
        if (Rows.Any(r => r.Value == v))
        {
            AddError = $"فئة «{CashDenominationsStore.LabelOf(v)}» موجودة";
            return;
        }

        // The cap is checked after the duplicate test, so on a full list an existing value still
        // reports that it exists.
        if (Rows.Count >= CashDenominationsStore.MaxCount)
        {
            AddError = $"{CashDenominationsStore.MaxCount} فئة على الأكثر";
            return;
        }

        // Finds the first row whose value is not greater than v, which keeps a descending list
        // descending; with rows 20, 10, 5, 1 and v = 2 the loop stops at i = 3, giving 20, 10, 5,
        // 2, 1. If the rows have been reordered by hand, the new row lands before the first
        // smaller-or-equal value met from the top.
        int i = 0;
        while (i < Rows.Count && Rows[i].Value > v)
        {
            i++;
        }
        Rows.Insert(i, new CashCountRow(this, v));

        // Parse succeeded, so the text was non-empty and this change also runs the setter that
        // clears AddError.
        NewDenominationText = string.Empty;
        Persist();
    }

    /// <summary>حذف فئة من بطاقة التعديل. فئة واحدة في الأقلّ تبقى (وإلّا
    /// تعطّل العدّ).</summary>
    internal void Remove(CashCountRow row)
    {
        // A last remaining row is kept without showing any error.
        if (Rows.Count <= 1)
        {
            return;
        }

        // Nothing is saved or recalculated unless the row was really in Rows; Recalculate is
        // needed because the removed row's subtotal leaves the total.
        if (Rows.Remove(row))
        {
            Persist();
            Recalculate();
        }
    }

    /// <summary>ترتيب يدويّ: نقل فئة صفًّا باتّجاهٍ منها (delta = -1 للأعلى، و‎+1
    /// للأسفل). يُحفَظ الترتيب الجديد.</summary>
    internal void Move(CashCountRow row, int delta)
    {
        int from = Rows.IndexOf(row);
        int to = from + delta;
        // from < 0 covers a row no longer in the list, and the bounds on to make moving the first
        // row up or the last row down do nothing.
        if (from < 0 || to < 0 || to >= Rows.Count)
        {
            return;
        }

        // No Recalculate here, since reordering changes no sum.
        Rows.Move(from, to);
        Persist();
    }

    /// <summary>استعادة الفئات الافتراضية (20، 10، 5، 1) من بطاقة التعديل.
    /// الفئات المعروفة تحتفظ بعددها، والتي لا عدد لها تبدأ فارغة.</summary>
    internal void ResetDenominations()
    {
        // Values in Rows are always distinct, so ToDictionary never meets a duplicate key; counts
        // are copied as raw text, so a default already on the card keeps exactly what was typed.
        // For example, rows 50, 20, 0.5 with "3" typed for 20 become 20 (still "3"), 10, 5 and 1
        // as fresh rows.
        var counts = Rows.ToDictionary(r => r.Value, r => r.CountText);
        Rows.Clear();
        foreach (var d in CashDenominationsStore.Defaults)
        {
            var row = new CashCountRow(this, d);
            if (counts.TryGetValue(d, out var text))
            {
                row.CountText = text;
            }
            Rows.Add(row);
        }
        Persist();
        Recalculate();
    }

    /// <summary>كلّ تغيير في الفئات (إضافة/حذف/ترتيب/استعادة) يُحفَظ في المتجر
    /// فورًا ويُحدّث حالة أزرار التعديل على الصفوف.</summary>
    private void Persist()
    {
        // Only denomination values are saved; the typed counts stay in memory.
        CashDenominationsStore.Save(Rows.Select(r => r.Value));
        RefreshEditState();
    }

    /// <summary>حالة أزرار تعديل الفئات في كلّ صفّ تتبدّل مع الإضافة والحذف
    /// والترتيب.</summary>
    private void RefreshEditState()
    {
        foreach (var row in Rows)
        {
            row.RaiseEditState();
        }
    }

    /// <summary>إعادة إبلاغ كلّ ما يعتمد على الصفوف: المجموع، والأخطاء، وعدد
    /// القطع.</summary>
    internal void Recalculate()
    {
        // Each of these properties re-reads Rows when it is read, so raising their names is enough
        // to refresh them.
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalDisplay));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(Pieces));
    }

    /// <summary>تصفير خانات العدّ؛ الفئات نفسها تبقى.</summary>
    public void Clear()
    {
        // This method raises no change notification of its own.
        foreach (var row in Rows)
        {
            row.CountText = string.Empty;
        }
    }
}
