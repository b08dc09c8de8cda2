/*
 * Outcome of a document-edit preview: success, message, confirmation text, save token and drawer
 * impact.
 */
namespace pos_app.Shared.Services.DocumentEdit;

public sealed record EditPreview(bool Success, string Message,
    string ConfirmTitle = "", string ConfirmText = "",
    string? Token = null,
    pos_app.Shared.Services.Drawer.DrawerImpact? Drawer = null,
    string? DrawerDocType = null);
