/*
 * Keeps the inventory totals bar in step with the products currently shown.
 * DisplayedProductsChanged events and LoadStatisticsAsync both end in UpdateTotals, which fills
 * the count, quantity, box and loose-piece, purchase-value and profit properties the view binds
 * to. Count, quantities and purchase value come from InventoryTotals, while the profit figure is
 * worked out here as a quantity-weighted average. The two visibility flags are read from
 * SettingsService at construction and again whenever SettingsEvents reports a change.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Screens.Inventory.ViewModels;

/// <summary>
/// ViewModel لشريط الإجماليات في صفحة المخزون
/// </summary>
public class InventoryTotalBarViewModel : BaseViewModel
{
    private int _totalProducts;
    private double _totalQuantity;
    private decimal _totalPurchaseValue;
    private double _profitPercentage;
    
    // حقول الوثبات والوحدات الفرعية
    private long _totalBoxes;
    private double _totalRestPieces;

    /// <summary>
    /// عدد الأصناف
    /// </summary>
    public int TotalProducts
    {
        get => _totalProducts;
        set => SetProperty(ref _totalProducts, value);
    }

    /// <summary>
    /// إجمالي الوثبات
    /// </summary>
    public long TotalBoxes
    {
        get => _totalBoxes;
        set => SetProperty(ref _totalBoxes, value);
    }

    /// <summary>
    /// إجمالي الوحدات الفرعية المتبقية (كسور الوثبات)
    /// </summary>
    public double TotalRestPieces
    {
        get => _totalRestPieces;
        set => SetProperty(ref _totalRestPieces, value);
    }

    /// <summary>
    /// إجمالي الكميات (بالوحدة الأساسية - الحبات)
    /// </summary>
    public double TotalQuantity
    {
        get => _totalQuantity;
        set => SetProperty(ref _totalQuantity, value);
    }

    /// <summary>
    /// إجمالي قيمة الشراء
    /// </summary>
    public decimal TotalPurchaseValue
    {
        get => _totalPurchaseValue;
        set => SetProperty(ref _totalPurchaseValue, value);
    }

    /// <summary>
    /// متوسط نسبة الربح
    /// </summary>
    public double ProfitPercentage
    {
        get => _profitPercentage;
        set => SetProperty(ref _profitPercentage, value);
    }

    private bool _showDetails = true;
    public bool ShowDetails
    {
        get => _showDetails;
        set => SetProperty(ref _showDetails, value);
    }
    
    private bool _showTotalBar = true;
    public bool ShowTotalBar
    {
        get => _showTotalBar;
        set => SetProperty(ref _showTotalBar, value);
    }

    /// <summary>
    /// The handlers are attached to static events, so this instance receives every later change;
    /// totals stay zero until the first event or LoadStatisticsAsync call.
    /// </summary>
    public InventoryTotalBarViewModel()
    {
        // الاشتراك في أحداث تحديث المنتجات
        InventoryEvents.ProductsChanged += OnProductsChanged;
        // الإجماليات تُحسب من المنتجات المعروضة فعلاً لا من منتجات الذاكرة الخام
        InventoryEvents.DisplayedProductsChanged += OnDisplayedProductsChanged;
        SettingsEvents.SettingsChanged += OnSettingsChanged;

        LoadVisibilitySettings();
        
        // لا نقوم بالتحميل الأولي هنا
    }

    /// <summary>
    /// Does nothing, so totals react only to DisplayedProductsChanged and explicit loads.
    /// </summary>
    private void OnProductsChanged(object? sender, EventArgs e)
    {
        // الحساب الفعلي من OnDisplayedProductsChanged
    }

    /// <summary>
    /// Passes the list the screen is actually showing, so the totals follow the active filters.
    /// </summary>
    private void OnDisplayedProductsChanged(object? sender, DisplayedProductsChangedEventArgs e)
    {
        UpdateTotals(e.DisplayedProducts);
    }

    /// <summary>
    /// Reloads settings from SettingsService each time; ShowDetails follows the quantity-column
    /// setting rather than a setting of its own.
    /// </summary>
    private void LoadVisibilitySettings()
    {
        var settings = SettingsService.Load();
        ShowDetails = settings.Inventory.ShowQuantityColumn;
        ShowTotalBar = settings.Inventory.ShowTotalBarDetails;
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        LoadVisibilitySettings();
    }

    /// <summary>
    /// تحميل الإحصائيات من قاعدة البيانات
    /// </summary>
    public async Task LoadStatisticsAsync()
    {
        // A fresh DI scope supplies the product service, and the scope is disposed when the try
        // block ends.
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
            
            // جلب جميع المنتجات لحساب الإجماليات
            var products = await productService.GetAllProductsAsync();
            
            // UpdateTotals sets properties the view binds to, so it runs through the WPF
            // dispatcher.
            await App.Current.Dispatcher.InvokeAsync(() => UpdateTotals(products));
        }
        catch (Exception ex)
        {
            // On failure only a dialog is shown; the previous totals stay on screen.
            global::pos_app.Shared.Helpers.DialogHelper.ShowError($"خطأ في تحميل الإحصائيات: {ex.Message}", "خطأ");
        }
    }

    /// <summary>
    /// تحديث الإجماليات من قائمة المنتجات
    /// </summary>
    public void UpdateTotals(List<Product> products)
    {
        // Null and empty lists both reset every figure to zero, including the profit average.
        if (products == null || products.Count == 0)
        {
            TotalProducts = 0;
            TotalQuantity = 0;
            TotalBoxes = 0;
            TotalRestPieces = 0;
            TotalPurchaseValue = 0;
            ProfitPercentage = 0;
            return;
        }

        // حساب باستخدام InventoryTotals الذي يفهم الوثبات والكسور
        var totals = InventoryTotals.Of(products);

        TotalProducts = totals.Count;
        TotalQuantity = totals.Quantity;      // الرصيد الصافي
        
        // حقول العرض التفصيلي (ثبات - حبة)
        TotalBoxes = totals.Boxes;            // إجمالي عدد الوثبات
        TotalRestPieces = totals.RestPieces;      // إجمالي الفرط (الكسور)

        // استخدام القيمة الجاهزة التي حسبها InventoryTotals
        TotalPurchaseValue = totals.PurchaseValue; 

        // حساب متوسط نسبة الربح (موزون على أساس الرصيد الصافي)
        var productsWithQty = products.Where(p => p.Quantity > 0).ToList();
        // Products with zero or negative stock are left out, so they add to neither the weighted
        // sum nor the weight. Example: 20% on 10 pieces and 30% on 30 pieces gives (200 + 900) /
        // 40 = 27.5%.
        if (productsWithQty.Count > 0)
        {
            var totalWeightedProfit = productsWithQty.Sum(p => (double)p.ProfitPercentage * p.Quantity);
            var totalNetQty = productsWithQty.Sum(p => p.Quantity); // نستخدم الصافي للوزن لتجنب التحيز
            ProfitPercentage = totalNetQty > 0 ? totalWeightedProfit / totalNetQty : 0;
        }
        else
        {
            ProfitPercentage = 0;
        }
    }
}
