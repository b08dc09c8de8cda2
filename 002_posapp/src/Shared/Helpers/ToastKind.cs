namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// نوع الإشعار المنبثق
    /// </summary>
    public enum ToastKind
    {
        Info,
        Offline,
        Success,
    }
}
