/*
 * A display name with an optional user id. ToString returns the name for list display.
 */
namespace pos_app.Shared.Base;

public class UserFilterItem
{
    public string DisplayName { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public override string ToString() => DisplayName;
}
