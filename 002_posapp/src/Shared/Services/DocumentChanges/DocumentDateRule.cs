/*
 * Decides which date an edited document keeps, handing the unset, future and resolution checks to
 * PurchaseDateRule.
 */
using System;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
///   قرارُ تاريخ المستند عند التعديل.</summary>
public static class DocumentDateRule
{
    /// <summary>رسالة رفض المستند ذي التاريخ اللاحق لليوم.</summary>
    public const string FutureMessage = "لا يُحفظ مستندٌ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.";

    /// <summary>
    ///   التاريخ المحفوظ إن لم يُختر يوم أو لم يتغيّر، وnull إن كان اليوم المختار
    ///   لاحقاً، وإلا اليوم المختار مُحلَّلاً.</summary>
    public static DateTime? ForEdit(DateTime? chosenDay, DateTime saved, DateTime now)
    {
        // The comparison is by calendar day, so re-picking the saved day keeps the saved value
        // with its time of day: a document saved at 14:30 stays at 14:30.
        if (chosenDay is not { } day || PurchaseDateRule.IsUnset(day) || day.Date == saved.Date)
            return saved;
        // Null signals a rejected save, and FutureMessage is the matching text.
        if (PurchaseDateRule.IsFuture(day, now)) return null;
        return PurchaseDateRule.Resolve(day, now);
    }
}
