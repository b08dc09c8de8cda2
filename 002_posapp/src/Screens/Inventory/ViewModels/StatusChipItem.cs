/*
 * Holds one status chip of the shared filter bar; Status is fixed at construction, while
 * CountText, Card and IsSelected are set later and each raises change notifications through
 * SetProperty.
 */
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.ViewModels;

/// <summary>
/// چيب حالة في شريط الفلترة المشترك: «الكل» أو حالة بعينها،
/// مع نص العدد والبطاقة الخاصة بها.
/// </summary>
public sealed class StatusChipItem : BaseViewModel
{
    private bool _isSelected;
    private string _countText = string.Empty;
    private StatusCard _card = StatusCard.Empty;

    public StatusChipItem(string status)
    {
        Status = status;
    }

    /// <summary>قيمة الحالة الخام ("الكل" لزر الكل).</summary>
    public string Status { get; }

    /// <summary>
    /// Only the exact string الكل marks the all-statuses chip, so the constructor argument must
    /// match it character for character.
    /// </summary>
    public bool IsAll => Status == "الكل";

    public string CountText
    {
        get => _countText;
        set => SetProperty(ref _countText, value);
    }

    /// <summary>البطاقة المحسوبة للحالة.</summary>
    public StatusCard Card
    {
        get => _card;
        set => SetProperty(ref _card, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
