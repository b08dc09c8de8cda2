namespace pos_app.Shared.Helpers;

/// <summary>
/// طلب الترتيب من ترويسة عمود المخزون.
/// </summary>
public sealed record InventoryListSort(string Header, bool Descending, bool IsNumber);
