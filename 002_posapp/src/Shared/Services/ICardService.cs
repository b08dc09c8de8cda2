/*
 * Declares the asynchronous contract for prepaid card stock: telecom companies, their
 * denominations, imported batches of PINs, and a reserve-then-confirm-or-cancel flow at sale time.
 * A caller checks or imports PINs, reserves a card for a denomination, and then either confirms
 * the sale or cancels the reservation. Release and cleanup methods return how many reservations
 * they freed. Mutating methods report their outcome as a success flag plus a message, and queries
 * return lists, counts or dictionaries of statistics keyed by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Shared.Dialogs;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// واجهة خدمة الكروت (شركات الاتصالات والفئات والدفعات)
    /// </summary>
    public interface ICardService
    {
        // ========================================
        // شركات الاتصالات
        // ========================================
        Task<List<Models.TelecomCompany>> GetAllCompaniesAsync();
        /// <summary>
        /// Returns dialog-side TelecomCompanyInfo items, not the Models.TelecomCompany entities
        /// that GetAllCompaniesAsync returns.
        /// </summary>
        Task<List<TelecomCompanyInfo>> GetTelecomCompaniesAsync();
        Task<Models.TelecomCompany> GetCompanyByIdAsync(int id);
        
        // ========================================
        // الفئات
        // ========================================
        Task<List<Models.CardDenomination>> GetDenominationsByCompanyAsync(int companyId);
        /// <summary>
        /// Returns dialog-side DenominationInfo items for one company instead of the entity list
        /// returned by the method above.
        /// </summary>
        Task<List<DenominationInfo>> GetDenominationsWithCountAsync(int companyId);
        Task<List<Models.CardDenomination>> GetAllDenominationsAsync();
        /// <summary>
        /// Add and update take the whole entity and delete takes only its id. All three report
        /// through a success flag and a message.
        /// </summary>
        Task<(bool success, string message)> AddDenominationAsync(Models.CardDenomination denomination);
        Task<(bool success, string message)> UpdateDenominationAsync(Models.CardDenomination denomination);
        Task<(bool success, string message)> DeleteDenominationAsync(int denominationId);
        
        // ========================================
        // الدفعات
        // ========================================
        Task<List<Models.CardBatch>> GetBatchesByCompanyAsync(int companyId);
        Task<List<Models.CardBatch>> GetBatchesByDenominationAsync(int denominationId);
        Task<Models.CardBatch> GetBatchByIdAsync(int batchId);
        
        // ========================================
        // استيراد الكروت
        // ========================================
        Task<CardImportResult> ImportCardsAsync(int companyId, int denominationId, string batchName, List<string> pins, int? userId = null);
        
        // ========================================
        // التحقق من التكرار
        // ========================================
        Task<List<string>> CheckDuplicatePINsAsync(int companyId, List<string> pins);
        
        // ========================================
        // حجز وبيع الكروت
        // ========================================
        Task<CardReservationResult> ReserveCardAsync(int companyId, int denominationId, int userId, string? machineId = null);
        /// <summary>
        /// This shorter overload is keyed only by denomination and takes an optional user. The
        /// overload above also takes the company, a required user and an optional machine id.
        /// </summary>
        Task<CardReservationResult> ReserveCardAsync(int denominationId, int? userId);
        Task<(bool success, string message)> ConfirmCardSaleAsync(long cardId, int userId, int? saleId = null);
        /// <summary>
        /// This shorter overload takes an int card id and no user or sale. The overload above takes
        /// the long card id and records the user and an optional sale id.
        /// </summary>
        Task<(bool success, string message)> ConfirmCardSaleAsync(int cardId);
        Task<(bool success, string message)> CancelCardReservationAsync(long cardId);
        /// <summary>
        /// This overload also takes an owner token alongside the card id. CancelReservationAsync
        /// below takes an int id.
        /// </summary>
        Task<(bool success, string message)> CancelCardReservationAsync(long cardId, string ownerToken);
        Task<(bool success, string message)> CancelReservationAsync(int cardId);
        /// <summary>
        /// This method and the three below it return the number of reservations affected. This one
        /// selects them by a machine id prefix, the two age-based ones by a maximum age, and
        /// CancelAllUserReservationsAsync by user with an optional machine id.
        /// </summary>
        Task<int> ReleaseMachineReservationsAsync(string machinePrefix);
        Task<int> ReleaseLegacyReservationsAsync(System.TimeSpan maxAge);
        Task<int> CancelAllUserReservationsAsync(int userId, string? machineId = null);
        Task<int> CleanupExpiredReservationsAsync(System.TimeSpan maxAge);
        
        // ========================================
        // الاستعلامات
        // ========================================
        Task<int> GetAvailableCountAsync(int companyId, int denominationId);
        Task<List<Models.Card>> GetSoldCardsByUserAsync(int userId, System.DateTime? fromDate = null, System.DateTime? toDate = null);
        Task<List<Models.Card>> GetTodaySoldCardsByUserAsync(int userId);
        Task<List<Models.Card>> GetRecentSoldCardsAsync(int count = 10);
        Task<Models.Card> GetCardByIdAsync(long cardId);
        /// <summary>
        /// Takes the same long card id used by GetCardByIdAsync and reports through a success flag
        /// and a message.
        /// </summary>
        Task<(bool success, string message)> RecordCardPrintAsync(long cardId);
        // الكميات المتبقية (متوفر، محجوز، مباع) مجمّعة حسب الشركة
        Task<System.Collections.Generic.Dictionary<int, (int available, int reserved, int sold)>> GetCardStatsByCompanyAsync();
        // نفس الإحصائيات لكل فئة داخل شركة محددة
        Task<System.Collections.Generic.Dictionary<int, (int available, int reserved, int sold)>> GetCardStatsByDenominationAsync(int companyId);
    }
}
