namespace pos_app.Shared.Enums
{
    /// <summary>
    /// نوع المعاملة
    /// </summary>
    public enum TransactionType
    {
        Sale,
        Return,
        Purchase,
        PurchaseReturn
    }
}
