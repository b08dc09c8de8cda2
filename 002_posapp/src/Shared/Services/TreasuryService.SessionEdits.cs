/*
 * Part of the treasury service: it indexes the shown shifts by Id, fetches edit rows through
 * DocumentChangeLogService on the shared context, and hands the rows and the index to EditCards,
 * while any exception falls back to an empty list.
 */
using pos_app.Models;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services;

/// <summary>
/// تنفيذ خدمة الخزنة.
/// </summary>
public partial class TreasuryService : ITreasuryService
{
    /// <summary>
    /// السطور الشبكية لتعديلات الوثائق المعتمدة في الورديات المعروضة — محسوبة من قاعدة التعديلات
    /// (<c>DocumentChangeLogService.GetSessionEditsAsync</c>).
    /// صامدة: فشل قراءة التعديلات لا يُسقط عرض الورديات، بل تُعرض بلا سطورها.
    /// </summary>
    private async Task<List<DocumentChange>> LoadSessionEditChangesAsync(
        IReadOnlyCollection<CashRegisterSession> sessions)
    {
        // With no shifts, return before any query is built.
        if (sessions.Count == 0) return new List<DocumentChange>();
        try
        {
            // تُجمَّع الورديات حسب المعرّف (أول وردية لكل معرّف)؛ وعندما تكون الورديات المعروضة
            // وردية واحدة يُمرَّر معرّفها فلتراً، كما هو الحال في التبويب الافتراضي للوردية الحالية.
            var sessionById = sessions
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());
            // Duplicate Ids count once, so shifts 7 and 7 give filter 7, while shifts 7 and 9 pass
            // null instead of an Id.
            var sessionId = sessionById.Count == 1 ? sessionById.Keys.First() : (int?)null;
            var editRows = await new DocumentChangeLogService(_context)
                .GetSessionEditsAsync(sessionId, null);
            return TreasuryService.EditCards(editRows, sessionById);
        }
        catch (Exception ex)
        {
            // The inner try keeps a logging failure from escaping this catch, so the empty-list
            // fallback still returns.
            try { AppLog.Warn("Treasury", "تعذّرت قراءة تعديلات الوردية — تُعرض بلا سطورها", ex); }
            catch { }
            return new List<DocumentChange>();
        }
    }
}
