namespace pos_app.Shared.Services.DocumentEdit
{
    /// <summary>A row of the edit form that can be removed or written into.</summary>
    public enum EditRowAction { None, Update, Insert, Delete }
}
