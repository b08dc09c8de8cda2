/*
 * Holds the row, filter and shortage models for a low-stock screen. LowStockProductItem wraps a
 * Product: its sales, draw, priority, price, purchase and flavor fields are plain settable values
 * filled in from outside, and its read-only properties turn them into display text. Flavor-related
 * values raise no change notice when set, so RefreshFlavors must be called after updating them.
 * Selecting a row raises SelectionChanged, which lets a listener keep totals or bulk actions in
 * step. Filters carry a category id, with null meaning the all-categories entry, and shortage
 * items are flat records for manually added entries.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace pos_app.Screens.Inventory.Dialogs
{
  public class LowStockProductItem : BaseViewModel
  {
    private bool _isSelected;
    public Product Product { get; }
    public string LastSupplier { get; set; } = string.Empty;
    public string Flavors { get; set; } = string.Empty;
    public List<string> AllFlavors { get; set; } = new List<string>();
    /// <summary>
    /// Defaults to the Arabic label for "no category", so a product without a category still groups
    /// somewhere.
    /// </summary>
    public string CategoryName { get; set; } = "بدون تصنيف";

    public LowStockProductItem(Product product) => Product = product;

    public string Barcode => Product.Barcode;
    public string Name => Product.Name;
    public double Quantity => Product.Quantity;
    public double? MinimumQuantity => Product.MinimumQuantity;

    public double TotalSoldQuantity { get; set; }
    public int DistinctSaleDays { get; set; }
    /// <summary>
    /// Averages over the days that had sales, not over calendar days. For example, 45 sold across 9
    /// distinct days gives 5.00. With no sale days it gives 0, and the text variant shows "-".
    /// </summary>
    public double DailySalesAverage => DistinctSaleDays > 0 ? Math.Round(TotalSoldQuantity / DistinctSaleDays, 2) : 0;
    public string DailySalesAverageText => DistinctSaleDays > 0 ? DailySalesAverage.ToString("N1") : "-";
    public bool HasSalesData => DistinctSaleDays > 0;

    public double DailyProfit { get; set; }
    public double DailyUnits { get; set; }
    public double CoverDays { get; set; }
    public double PurchasePriority { get; set; }
    public string PurchasePriorityText => PurchasePriority > 0 ? PurchasePriority.ToString("N2") : "—";
    /// <summary>
    /// The !(x &gt; 0) form also sends NaN to the dash. Values of 10 or more drop the decimal, so
    /// 12.4 shows as "12" and 3.46 shows as "3.5".
    /// </summary>
    public string DailyUnitsText => !(DailyUnits > 0) ? "—" : (DailyUnits >= 10 ? DailyUnits.ToString("N0") : DailyUnits.ToString("N1"));
    public bool HasDraw => DailyUnits > 0;

    public decimal UnitPrice { get; set; }
    public int PackUnits { get; set; }
    public decimal? PackPriceOverride { get; set; }
    /// <summary>
    /// An explicit override always wins. Otherwise the price is UnitPrice × PackUnits, for example
    /// 0.250 × 24 = 6.000. A single-unit or unset pack gives 0, which the text shows as "—".
    /// </summary>
    public decimal PackPrice
    {
      get
      {
        if (PackPriceOverride != null)
        {
          return PackPriceOverride.Value;
        }

        return PackUnits > 1 ? UnitPrice * PackUnits : 0m;
      }
    }
    public DateTime? LastPurchase { get; set; }
    public bool HasFlavors => !string.IsNullOrWhiteSpace(Flavors);
    public string RequestedVariants { get; set; }

    /// <summary>
    /// Empty unless there are at least two flavors. When only part of them is requested (1 to
    /// Count−1), it reads "n of total", for example "2 من 5". Otherwise it reads "total kinds",
    /// since an empty request and a full request both count as all of them.
    /// </summary>
    public string FlavorsBadge
    {
      get
      {
        if (AllFlavors.Count < 2)
        {
          return string.Empty;
        }

        List<string> np = VariantFlavorHelper.FromStorage(RequestedVariants);
        return np.Count > 0 && np.Count < AllFlavors.Count ? $"{np.Count} من {AllFlavors.Count}" : $"{AllFlavors.Count} أنواع";
      }
    }

    public bool HasPartialFlavors
    {
      get
      {
        if (AllFlavors.Count < 2)
        {
          return false;
        }

        List<string> np = VariantFlavorHelper.FromStorage(RequestedVariants);
        return np.Count > 0 && np.Count < AllFlavors.Count;
      }
    }

    /// <summary>
    /// Call this after changing Flavors, AllFlavors or RequestedVariants, because those setters do
    /// not notify bindings.
    /// </summary>
    public void RefreshFlavors()
    {
      OnPropertyChanged("Flavors");
      OnPropertyChanged("HasFlavors");
      OnPropertyChanged("FlavorsBadge");
      OnPropertyChanged("HasPartialFlavors");
    }

    /// <summary>
    /// Both the getter and the setter clamp to at least 1 and write through to the Product. A zero
    /// or negative value stored on the entity therefore still displays and saves as one box.
    /// </summary>
    public int ReorderBoxes
    {
      get => Product.ReorderBoxes < 1 ? 1 : Product.ReorderBoxes;
      set => Product.ReorderBoxes = value >= 1 ? value : 1;
    }

    public string LastPurchaseText
    {
      get
      {
        if (!LastPurchase.HasValue)
        {
          return "—";
        }

        // Compares calendar dates only, so a purchase made late yesterday still counts as 1 day. A
        // future date is clamped to 0 and reads as today.
        int num = (int)(DateTime.Now.Date - LastPurchase.Value.Date).TotalDays;
        if (num < 0)
        {
          num = 0;
        }

        return num switch
        {
          0 => "اليوم",
          1 => "أمس",
          2 => "يومان",
          _ => num > 2 && num <= 10 ? $"{num} أيام" : $"{num} يوم",
        };
      }
    }

    public bool HasPurchase => LastPurchase.HasValue;
    public string UnitPriceText
    {
      get
      {
        if (!(UnitPrice > 0m))
        {
          return "—";
        }

        return UnitPrice.ToString("N3");
      }
    }

    public string PackUnitsText
    {
      get
      {
        if (PackUnits <= 1)
        {
          return "—";
        }

        return PackUnits.ToString("N0");
      }
    }

    public string PackPriceText
    {
      get
      {
        if (!(PackPrice > 0m))
        {
          return "—";
        }

        return PackPrice.ToString("N2");
      }
    }

    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        // The event fires only when SetProperty reports a real change, so setting the same value
        // again does not re-trigger listeners.
        if (SetProperty(ref _isSelected, value))
        {
          SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    public event EventHandler SelectionChanged;
  }

  public class LowStockCategoryFilter : BaseViewModel
  {
    private bool _isSelected;

    public int? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        SetProperty(ref _isSelected, value);
      }
    }
    public bool IsAllCategory => !Id.HasValue;
  }

  public class CustomShortageItem
  {
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string AddedByUserName { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public DateTime? AddedAt { get; set; }
    /// <summary>
    /// The "/" in the format is replaced by the current culture's date separator. A missing date
    /// gives an empty string.
    /// </summary>
    public string AddedAtText => AddedAt?.ToString("yyyy/MM/dd") ?? "";
  }
}
