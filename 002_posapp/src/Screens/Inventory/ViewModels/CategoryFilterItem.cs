/*
 * Holds one chip of the category filter bar, whose IsSelected raises change notifications through
 * SetProperty.
 */
using pos_app.Shared.Base;

namespace pos_app.Screens.Inventory.ViewModels;

/// <summary>
/// عنصر في قائمة تصنيفات شريط الفلترة
/// </summary>
public class CategoryFilterItem : BaseViewModel
{
    private bool _isSelected;

    public int? Id { get; set; }
    
    public string Name { get; set; } = string.Empty;
    
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    // خصائص مساعدة للتمييز
    public bool IsAllCategory => Id == null;
    /// <summary>
    /// A null Id marks the all-categories chip, and the Ids -1 and -2 drive the two special flags
    /// below instead of naming real categories.
    /// </summary>
    public bool IsNoCategoryFilter => Id == -1;
    public bool IsPurchaseInvoicesFilter => Id == -2;
}
