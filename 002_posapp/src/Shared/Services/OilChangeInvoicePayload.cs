namespace pos_app.Shared.Services;

/// <summary>
/// حمولة نقل بيانات فاتورة «تغيير الزيت» إلى صفحة الفاتورة.
/// </summary>
public class OilChangeInvoicePayload
{
    public int? CustomerId { get; set; }
    public int? SelectedVehicleId { get; set; }
    public string VehicleName { get; set; } = string.Empty;

    /// <summary>وحدة المسافة لقراءة العدّاد وفترة تغيير الزيت؛ الافتراضيّة "km".</summary>
    public string DistanceUnit { get; set; } = "km";

    public int CurrentOdometer { get; set; }
    public int? OilChangeInterval { get; set; }
    public int? NextChangeOdometer { get; set; }
    public bool ChangedOilFilter { get; set; }
    public bool ChangedAirFilter { get; set; }
}
