namespace pos_app.Shared.Services.DocumentEdit
{
    /// <summary>Issue 001 v2: a row of the edit form that can be removed or written into.</summary>
    public enum EditRowAction { None, Update, Insert, Delete }
}
