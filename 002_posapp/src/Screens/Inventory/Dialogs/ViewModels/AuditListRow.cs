/*
 * Wraps one stock-count session as a list card. Header fields read straight through the held
 * audit. Counted, remaining and net value are cached copies that Apply fills from one overview
 * row. The progress, remaining, fraction, result and has-counts values are computed on read from
 * those three numbers, so Apply announces them itself. RefreshHeader only re-announces the header
 * values, for use after the audit object itself was edited.
 */
using System;
using System.Globalization;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs.ViewModels;

/// <summary>
/// صفّ الجرد في «إدارة الجرد» — بطاقةٌ فيها عدد الأصناف المدقَّقة والمتبقّية
/// وصافي قيمة الجرد.
/// </summary>
public sealed class AuditListRow : BaseViewModel
{
    private int _counted;
    private int _remaining;
    private decimal _netValue;

    public AuditListRow(InventoryAudit audit)
    {
        Audit = audit;
    }

    public InventoryAudit Audit { get; }

    public int Id => Audit.Id;
    public string AuditName => Audit.AuditName;
    public DateTime AuditDate => Audit.AuditDate;
    /// <summary>
    /// Uses a fixed pattern and the invariant culture, so the date text reads the same whatever the
    /// user's locale.
    /// </summary>
    public string DateText => Audit.AuditDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public bool IsOpen => Audit.IsOpen;

    public string StatusText => Audit.IsOpen ? "مفتوح" : "مغلق";

    /// <summary>عدد الأصناف التي أُدقّقت.</summary>
    public int Counted
    {
        get => _counted;
        private set => SetProperty(ref _counted, value);
    }

    /// <summary>عدد الأصناف المتبقّية.</summary>
    public int Remaining
    {
        get => _remaining;
        private set => SetProperty(ref _remaining, value);
    }

    /// <summary>صافي قيمة الجرد.</summary>
    public decimal NetValue
    {
        get => _netValue;
        private set => SetProperty(ref _netValue, value);
    }

    /// <summary>نصّ شريط التقدّم (تدقيق/متبقٍّ).</summary>
    public string ProgressText => StocktakeProgressRules.ProgressText(Counted, Remaining);

    /// <summary>«متبقٍّ N من أصل M».</summary>
    public string RemainingText => StocktakeProgressRules.RemainingText(Counted, Remaining);

    /// <summary>نسبة التقدّم لشريط التقدّم.</summary>
    public double Fraction => StocktakeProgressRules.Fraction(Counted, Remaining);

    /// <summary>نصّ صافي قيمة الجرد.</summary>
    public string ResultText => StocktakeProgressRules.ResultText(NetValue);

    /// <summary>نوع النتيجة لتلوين نصّ صافي القيمة.</summary>
    public int ResultKind => StocktakeProgressRules.ResultKind(NetValue);

    /// <summary>
    /// False both before Apply first runs and after Apply receives no overview, since both leave
    /// Counted at zero.
    /// </summary>
    public bool HasCounts => Counted > 0;

    /// <summary>
    /// يعبّئ المؤشّرات من صفّ الدفعة الواحدة — غيابه يصفّرها.
    /// </summary>
    public void Apply(AuditOverviewRow? overview)
    {
        // A null overview zeroes all three counters rather than keeping old values, so a session
        // missing from the batch shows empty progress and a zero result.
        Counted = overview?.CountedItems ?? 0;
        Remaining = overview?.RemainingProducts ?? 0;
        NetValue = overview?.NetValue ?? 0m;

        // These computed properties have no setter of their own, so without these notices bound
        // controls would keep showing the old progress and result.
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(ResultKind));
        OnPropertyChanged(nameof(HasCounts));
    }

    public void RefreshHeader()
    {
        OnPropertyChanged(nameof(AuditName));
        OnPropertyChanged(nameof(DateText));
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(StatusText));
    }
}
