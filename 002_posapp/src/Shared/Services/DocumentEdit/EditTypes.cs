/*
 * Defines the data records passed into and out of the edit logic for saved sales and purchase
 * documents. EditContext carries the caller's current product state, injected clock, stock and
 * shift settings, and the payment and party choices for one edit. DocumentEditRecord stores the
 * result: old and new totals, change and warning lines, a pre-edit snapshot and any party moves.
 * DocumentVersionInfo formats one history entry for display, with a fixed-culture timestamp, total
 * and bullet list.
 */
namespace pos_app.Shared.Services.DocumentEdit;

/// <summary>ما يحتاجه المنطق من تعريف الصنف.</summary>
public sealed record EditProductState(int Id, string Name, string Barcode,
                                      double Quantity, decimal PurchasePrice, decimal SalePrice);

/// <summary>خدمة/طريقة دفع كما يراها التعديل.</summary>
public sealed record EditPaymentService(int Id, string Name, bool IsGateway, bool IsActive = true);

/// <summary>طرف الحساب (زبون/مورد) كما يراه التعديل.</summary>
public sealed record EditParty(int Id, string Name, string Phone, decimal Balance);

public sealed class EditContext
{
    /// <summary>
    /// Defaults to the identity function, so unless the caller sets a mapping every id maps to
    /// itself.
    /// </summary>
    public Func<int, int> HeirOf { get; set; } = id => id;

    /// <summary>حالة الأصناف الآن — يلتقطها القائم بالتعديل ويُمرِّرها.</summary>
    public IReadOnlyDictionary<int, EditProductState> Live { get; set; } = new Dictionary<int, EditProductState>();

    /// <summary>«اليوم» — قيمة محقونة لا ساعة مطمورة.</summary>
    public DateTime Now { get; set; } = DateTime.Now;

    /// <summary>السماح صراحةً بمخزون سالب.</summary>
    public bool AllowNegativeStock { get; set; }

    // عمليات الوردية
    public DateTime? LastClose { get; set; }
    public Services.Drawer.ClosedShiftRef? ClosedShift { get; set; }
    public Services.Drawer.ClosedShiftRef? NewDateShift { get; set; }
    public decimal PinnedCash { get; set; }
    public EditPaymentService? PaymentService { get; set; }
    public EditParty? AttachParty { get; set; }
    public EditParty? MoveParty { get; set; }
}

/// <summary>سجل تعديل سند.</summary>
public sealed class DocumentEditRecord
{
    /// <summary>
    /// Kind and Schema start with fixed values, so every new record carries them without the caller
    /// setting them.
    /// </summary>
    public string Kind { get; set; } = "DocumentEdit";
    public int Schema { get; set; } = 1;
    public string DocKind { get; set; } = string.Empty;
    public int DocId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public decimal OldTotal { get; set; }
    public decimal NewTotal { get; set; }
    public decimal BalanceDelta { get; set; }
    public List<string> Changes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Initialised to an empty snapshot, so a freshly built record never holds a null here.
    /// </summary>
    public Services.DocumentDelete.DeletedDocumentSnapshot Before { get; set; } = new(); // نسخة قبل التعديل
    public string NewPaymentMethod { get; set; }
    public int? AttachPartyId { get; set; }                 // نسب سند معلّق إلى طرف
    public string? AttachPartyName { get; set; }
    public List<AreaEffect> Areas { get; set; }

    // ── عمليات الوردية ──────────────────────────────────────────────────────
    public bool PaymentOnly { get; set; }  // «تغيير الخزنة وحدها»
    public DateTime? NewDate { get; set; }  // انقل إلى تاريخ
    public string? Focus { get; set; }
    public int? MovedFromPartyId { get; set; }  // نقل بين طرفين
    public string? MovedFromPartyName { get; set; }
    public int? MovedToPartyId { get; set; }
    public string? MovedToPartyName { get; set; }
    public decimal OldPartyDelta { get; set; }
}

/// <summary>نسخة في سجل نسخ وثيقة.</summary>
public sealed class DocumentVersionInfo
{
    public int Number { get; set; }
    public DateTime At { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public decimal? Total { get; set; }
    public List<string> Changes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Only an exact match on Kind counts as creation, so an empty or differently spelt Kind is
    /// treated as a later edit.
    /// </summary>
    public bool IsCreation => Kind == "إنشاء";
    /// <summary>
    /// True when either list has an entry, so a version with only warnings still counts as having
    /// changes.
    /// </summary>
    public bool HasChanges => Changes.Count > 0 || Warnings.Count > 0;
    public string Title => $"النسخة {Number} · {Kind}";

    // 12 ساعة بص/م — مستقلة عن الإعدادات الإقليمية
    public string AtText
    {
        get
        {
            // Hour 0 becomes 12 ص, hour 12 becomes 12 م and hour 13 becomes 1 م, because the
            // modulo yields 0 for both 0 and 12 and that 0 is then replaced by 12.
            string meridiem = At.Hour < 12 ? "ص" : "م";
            int h12 = At.Hour % 12; if (h12 == 0) h12 = 12;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // Minutes come from At in the invariant culture and the hour is zero-padded, so 14:05
            // renders as 02:05 م, with two spaces after the date.
            return $"{At.ToString("yyyy/MM/dd", c)}  {h12:D2}:{At.ToString("mm", c)} {meridiem}";
        }
    }
    /// <summary>
    /// A null total shows as a dash, and a value such as 1234.5 shows as 1,234.50 whatever the
    /// machine's regional settings are.
    /// </summary>
    public string TotalText => Total.HasValue ? Total.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "—";
    /// <summary>
    /// Change lines come first and warning lines after them, one per line, and the result is an
    /// empty string when both lists are empty.
    /// </summary>
    public string ChangesText => string.Join(Environment.NewLine, Changes.Select(c => "• " + c).Concat(Warnings.Select(w => "⚠ " + w)));

    // الأزرق: إنشاء · الكهرماني: غير ذلك.
    public string BadgeColor => IsCreation ? "#2563EB" : "#B45309";
}
