using System.Text.Json;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// Restores the previous feature defaults per missing property when an upgraded
/// installation has no explicit saved choice of its own.
/// </summary>
public static class NewShopDefaults
{
    /// <summary>
    /// Features that were enabled by default before the defaults changed.
    /// Existing explicit values always win property by property.
    /// </summary>
    private static readonly string[] EnabledBeforeF070 =
    {
        "EnablePackaging",
        "ShowExpiryDate"
    };

    /// <summary>
    /// <paramref name="storedJson"/> is the raw stored settings document.
    /// Empty content changes nothing; invalid content restores the whole
    /// compatibility group.
    /// </summary>
    public static void KeepPreviousDefaults(AppSettings settings, string? storedJson)
    {
        if (settings?.Inventory == null || string.IsNullOrWhiteSpace(storedJson))
            return;

        try
        {
            using var document = JsonDocument.Parse(storedJson);
            var hadInventory = TryGet(document.RootElement, nameof(AppSettings.Inventory), out var inventory)
                && inventory.ValueKind == JsonValueKind.Object;

            foreach (var key in EnabledBeforeF070)
            {
                if (!hadInventory || !TryGet(inventory, key, out _))
                    Enable(settings.Inventory, key);
            }
        }
        catch (JsonException)
        {
            foreach (var key in EnabledBeforeF070)
                Enable(settings.Inventory, key);
        }
    }

    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        value = default;
        if (obj.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        return false;
    }

    private static void Enable(InventorySettings inventory, string key)
    {
        switch (key)
        {
            case nameof(InventorySettings.EnablePackaging):
                inventory.EnablePackaging = true;
                break;
            case nameof(InventorySettings.ShowExpiryDate):
                inventory.ShowExpiryDate = true;
                break;
        }
    }
}
