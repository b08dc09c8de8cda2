/*
 * The shop's name and first phone number as entered under Settings → Business info (the single
 * CompanySettings row), for the support server's metadata. NormalizeIraq writes a phone number in
 * the international form with country code 964: digits only, a leading 00 or + dropped, and a
 * local 07… number given the code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;

namespace pos_app.Shared.Services.Diagnostics;

public static class ShopIdentity
{
    /// <summary>Name and first phone of the shop; empty strings when unset or unreadable.</summary>
    public static (string Name, string Phone) Contact()
    {
        if (App.ServiceProvider == null) return ("", "");
        using var scope = App.ServiceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var cs = db.CompanySettings.AsNoTracking().FirstOrDefault();
        if (cs == null) return ("", "");
        var first = (cs.Phones ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                      .FirstOrDefault() ?? "";
        return (cs.CompanyName ?? "", first);
    }

    public static string NormalizeIraq(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00")) digits = digits[2..];
        if (digits.StartsWith("964")) return digits;
        if (digits.StartsWith("0") && digits.Length == 11) return "964" + digits[1..];
        if (digits.StartsWith("7") && digits.Length == 10) return "964" + digits;
        return digits;
    }
}
