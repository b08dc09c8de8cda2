/*
 * Turns a document's or settlement's payment method into the amount that belongs to the
 * bank-transfer service, and names the kinds of movement on a service's journal. Results are
 * clamped at zero, so a negative total or overpaid cash never produces a negative service share.
 * BankingMovement only carries one journal row with its In and Out amounts.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services.Banking;

/// <summary>
/// Pure rules for the service (bank-transfer) part of documents and settlements, and the
/// movement kinds used on a service's journal.
/// </summary>
public static class BankingRules
{
    public const string KindSale = "بيع";
    public const string KindCustomerPayment = "سداد زبون";
    public const string KindPurchaseReturn = "مرتجع مشتريات";
    public const string KindReturn = "مرتجع مبيعات";
    public const string KindPurchase = "مشتريات";
    public const string KindSupplierPayment = "سداد مورد";
    public const string KindExpense = "مصروف";
    public const string UnknownService = "خدمة غير محدّدة";

    /// <summary>
    /// These are exactly the two settlement types that PaymentPart gives a non-zero share.
    /// </summary>
    public static readonly string[] PaymentTypes = { "سداد خدمات", "سداد متعدد" };

    /// <summary>The service part of a document's total.</summary>
    public static decimal DocumentPart(string method, decimal total, decimal serviceAmount) => method switch
    {
        "خدمات" => Math.Max(0m, total),
        "متعدد" => Math.Max(0m, serviceAmount),
        _ => 0m
    };

    /// <summary>The service part of a settlement.</summary>
    public static decimal PaymentPart(string type, decimal amount, decimal cashAmount) => type switch
    {
        "سداد خدمات" => Math.Max(0m, amount),
        "سداد متعدد" => Math.Max(0m, amount - cashAmount),
        _ => 0m
    };

    /// <summary>All the service's money coming in (a sale, a settlement received).</summary>
    public static bool IsIncoming(string kind) =>
        kind == KindSale || kind == KindCustomerPayment || kind == KindPurchaseReturn;
}

/// <summary>One movement on a service — data only.</summary>
public sealed record BankingMovement(
    int? ServiceId,
    string ServiceName,
    DateTime Date,
    string Kind,          // صنف الحركة
    string DocNumber,     // رقم المستند
    string Party,         // الجهة: الزبون / المورّد
    decimal In,           // وارد
    decimal Out,          // صادر
    string UserName);     // المستخدم
