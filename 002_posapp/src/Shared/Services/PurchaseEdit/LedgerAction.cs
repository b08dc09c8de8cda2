namespace pos_app.Shared.Services.PurchaseEdit;

/// <summary>What has to be done to a ledger row for one kind and one day when a document is edited.</summary>
public enum LedgerAction { None, Insert, Update, Delete }
