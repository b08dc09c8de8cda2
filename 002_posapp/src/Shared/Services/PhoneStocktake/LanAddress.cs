/*
 * Describes one local address of this computer together with the interface facts used to label it
 * for the phone.
 */
using System.Net;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// عنوان شبكة محلية لهذا الجهاز يمكن للجوّال أن يبلغه، مع نوع واجهته.
/// </summary>
public sealed partial record LanAddress
{
    /// <summary>
    /// Hotspot takes precedence over wireless, and wireless over virtual. So a virtual wireless
    /// interface reads as Wi-Fi, and only non-wireless virtual ones show their interface name.
    /// </summary>
    public string Kind => IsHotspot
        ? "نقطة اتصال هذا الكمبيوتر"
        : IsWireless
            ? "واي فاي"
            : IsVirtual
                ? InterfaceName
                : "كابل الشبكة";

    /// <summary>سطر العرض.</summary>
    public string Label => $"{Kind} · {Ip}";
}
