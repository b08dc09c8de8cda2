/*
 * One denomination row of the cash-count card: the typed count, its subtotal and error flag, and
 * the remove/move buttons of the denomination editor, which act through the owning view model.
 */
using System.Globalization;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Treasury;

/// <summary>صفّ فئة نقدية: العدد المكتوب ومساهمته في المجموع.</summary>
public sealed class CashCountRow : BaseViewModel
{
    private readonly CashCountViewModel _owner;
    private string _countText = string.Empty;

    public CashCountRow(CashCountViewModel owner, decimal value)
    {
        _owner = owner;
        Value = value;
        RemoveCommand = new RelayCommand(() => _owner.Remove(this), () => CanRemove);
        MoveUpCommand = new RelayCommand(() => _owner.Move(this, -1), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => _owner.Move(this, +1), () => CanMoveDown);
    }

    /// <summary>قيمة الفئة بالدينار.</summary>
    public decimal Value { get; }

    public string Label => CashDenominationsStore.LabelOf(Value);

    /// <summary>العدد كما كُتب؛ فارغٌ يعني صفراً.</summary>
    public string CountText
    {
        get => _countText;
        set
        {
            if (SetProperty(ref _countText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(Subtotal));
                OnPropertyChanged(nameof(HasError));
                _owner.Recalculate();
            }
        }
    }

    /// <summary>العدد الصالح (عددٌ صحيح غير سالب)، وإلا صفر.</summary>
    public int Count =>
        int.TryParse(_countText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    public decimal Subtotal => Value * Count;

    /// <summary>نصٌّ مكتوبٌ ليس عدداً صحيحاً غير سالب.</summary>
    public bool HasError =>
        _countText.Trim().Length > 0
        && !int.TryParse(_countText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _);

    public bool CanRemove => _owner.Rows.Count > 1;
    public bool CanMoveUp => _owner.Rows.IndexOf(this) > 0;
    public bool CanMoveDown => _owner.Rows.IndexOf(this) is var i && i >= 0 && i < _owner.Rows.Count - 1;

    public ICommand RemoveCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    /// <summary>حالة أزرار التعديل بعد إضافة أو حذف أو نقل.</summary>
    public void RaiseEditState()
    {
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
        CommandManager.InvalidateRequerySuggested();
    }
}
