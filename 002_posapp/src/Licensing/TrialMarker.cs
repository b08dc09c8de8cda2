/*
 * Holds the trial state that TrialStore turns into JSON, encrypts and merges across copies. It
 * records the first run, the highest time seen, the latest service verdict with its time and clock
 * offset, the refresh time, a profile hash and the business-day count. Clone gives an independent
 * copy because every member is a value or an immutable string.
 */
#nullable enable
using System;
using System.Text.Json.Serialization;

namespace pos_app.Licensing;

// حالة التجربة المحفوظة محليًا (مشفّرة DPAPI): أين أول استخدام، وأقصى وقت شوهد، وآخر
// حكم من الخدمة (إن وُجد).
internal sealed class TrialMarker
{
    [JsonPropertyName("firstRunUtc")]   public DateTime? FirstRunUtc { get; set; }
    [JsonPropertyName("maxSeenUtc")]    public DateTime? MaxSeenUtc { get; set; }
    [JsonPropertyName("denied")]        public bool Denied { get; set; }
    [JsonPropertyName("serverExpired")] public bool ServerExpired { get; set; }
    [JsonPropertyName("lastServerUtc")] public DateTime? LastServerUtc { get; set; }
    // آخر تحقّق ناجح من S3 لبيانات هذا الجهاز.
    [JsonPropertyName("lastRefreshUtc")] public DateTime? LastRefreshUtc { get; set; }
    [JsonPropertyName("profileHash")] public string? LastProfileHash { get; set; }
    // فارق الساعة (وقت الخدمة − وقت الجهاز بالثواني).
    [JsonPropertyName("clockSkewSec")] public double? ClockSkewSec { get; set; }
    // العدّ الموحّد: عدد الأيام التقويمية التي فُتح فيها محرّك الأعمال، وآخر يوم منها.
    [JsonPropertyName("busyDays")]   public int BusyDays { get; set; }
    /// <summary>
    /// The merge compares this as an ordinal string, so its zero-padded year-month-day form keeps
    /// string order equal to calendar order.
    /// </summary>
    [JsonPropertyName("lastBusyDay")] public string? LastBusyDay { get; set; }   // yyyy-MM-dd محلي

    public TrialMarker Clone() => (TrialMarker)MemberwiseClone();
}
