/*
 * Small display types for the Audit Log page. AuditFilterItem pairs a stored English action key
 * with the Arabic text a dropdown shows, and DetailChangeItem holds one field's before and after
 * text for the change-details panel.
 */
namespace pos_app.Screens.Settings.AuditLog;

/// <summary>Action dropdown option — pairs an English action key (what's stored in the
/// AuditLog.Action column) with an Arabic display label. The DB stores English keys,
/// so the filter must compare against keys (not Arabic labels).</summary>
public class AuditFilterItem(string value, string displayName)
{
    public string Value       { get; set; } = value;       // bound to ComboBox.SelectedValue
    public string DisplayName { get; set; } = displayName; // Arabic label

    // A ComboBox without a data template falls back to ToString() as its
    // rendered text; returns the Arabic label instead of the type name.
    public override string ToString() => DisplayName;
}

/// <summary>Before/after row for the "تفاصيل التغييرات" panel.
/// <see cref="FieldName"/> flows through as-is from the stored details; the
/// presentation layer just renders the pair.</summary>
public class DetailChangeItem
{
    public string FieldName  { get; set; } = "";
    public string OldValue   { get; set; } = "";
    public string NewValue   { get; set; } = "";
    /// <summary>
    /// Empty and null both count as no old value, so a field that was blank before the change shows
    /// only its new value.
    /// </summary>
    public bool   HasOldValue => !string.IsNullOrEmpty(OldValue); // hides "قبل:" when there is no old value
}
