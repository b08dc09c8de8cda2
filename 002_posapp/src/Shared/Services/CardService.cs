/*
 * Keeps the stock of prepaid recharge PINs in the database through one AppDbContext. Denominations
 * are added, edited and deactivated per carrier, and PIN lists are validated and then written as
 * one batch inside one transaction. A sale moves a card from available to reserved to sold: the
 * caller reserves, shows the PIN, then either confirms or cancels. Reserving, cancelling and
 * releasing stale reservations use raw SQL UPDATE statements, and the reserve statement checks the
 * current status in its WHERE clause so only one terminal can claim a card. Read queries use
 * AsNoTracking, and the report methods group the counts in the database.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Dialogs;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة إدارة كروت الاتصالات
    /// </summary>
    public class CardService : ICardService
    {
        /// <summary>
        /// The single context shared by every method. DbContext does not support concurrent
        /// operations, so calls on one instance must be awaited one after another. Entities loaded
        /// with FindAsync or without AsNoTracking stay tracked in it between calls.
        /// </summary>
        private readonly AppDbContext _context;

        public CardService(AppDbContext context)
        {
            _context = context;
        }

        #region إدارة الشركات والفئات

        /// <summary>
        /// جلب جميع شركات الاتصالات
        /// </summary>
        public async Task<List<TelecomCompany>> GetAllCompaniesAsync()
        {
            // Returns only active carriers, ordered by DisplayOrder in the database. The entities
            // come back untracked, so edits made to them are not saved by a later
            // SaveChangesAsync.
            return await _context.TelecomCompanies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.DisplayOrder)
                .ToListAsync();
        }

        /// <summary>
        /// جلب شركة معينة
        /// </summary>
        public async Task<TelecomCompany?> GetCompanyByIdAsync(int id)
        {
            // Unlike the list methods this has no IsActive filter, so a deactivated carrier is
            // still found by Id. Returns null when the Id does not exist.
            return await _context.TelecomCompanies
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == id);
        }

        /// <summary>
        /// جلب شركات الاتصالات
        /// </summary>
        public async Task<List<TelecomCompanyInfo>> GetTelecomCompaniesAsync()
        {
            // Projects inside the query, so only four columns are read. It uses the same active
            // filter and order as GetAllCompaniesAsync.
            return await _context.TelecomCompanies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.DisplayOrder)
                .Select(c => new TelecomCompanyInfo
                {
                    Id = c.Id,
                    Code = c.NameEn, // Using NameEn as code
                    NameAr = c.NameAr,
                    NameEn = c.NameEn
                })
                .ToListAsync();
        }

        /// <summary>
        /// جلب جميع الفئات لشركة معينة
        /// </summary>
        public async Task<List<CardDenomination>> GetDenominationsByCompanyAsync(int companyId)
        {
            // The filter runs in SQL, but the sort runs in memory after ToListAsync, so the double
            // cast of Value only affects the in-memory comparison. Equal DisplayOrder values fall
            // back to Value, e.g. orders 1 and 1 with values 10 and 5 come out as 5 then 10.
            return (await _context.CardDenominations
                .AsNoTracking()
                .Where(d => d.TelecomCompanyId == companyId && d.IsActive)
                .ToListAsync())
                .OrderBy(d => d.DisplayOrder)
                .ThenBy(d => (double)d.Value)
                .ToList();
        }

        /// <summary>
        /// جلب جميع الفئات
        /// </summary>
        public async Task<List<CardDenomination>> GetAllDenominationsAsync()
        {
            // Uses the same in-memory sort as the per-carrier list, with TelecomCompanyId as the
            // first key so each carrier's denominations stay together. Include loads the carrier
            // for display.
            return (await _context.CardDenominations
                .AsNoTracking()
                .Where(d => d.IsActive)
                .Include(d => d.TelecomCompany)
                .ToListAsync())
                .OrderBy(d => d.TelecomCompanyId)
                .ThenBy(d => d.DisplayOrder)
                .ThenBy(d => (double)d.Value)
                .ToList();
        }

        /// <summary>
        /// جلب الفئات مع عدد الكروت المتاحة
        /// </summary>
        public async Task<List<DenominationInfo>> GetDenominationsWithCountAsync(int companyId)
        {
            // Step one loads the carrier's active denominations and sorts them as
            // GetDenominationsByCompanyAsync does. Step two counts available cards for all of
            // those Ids in one grouped query instead of one count per denomination.
            var denominations = (await _context.CardDenominations
                .AsNoTracking()
                .Where(d => d.TelecomCompanyId == companyId && d.IsActive)
                .ToListAsync())
                .OrderBy(d => d.DisplayOrder)
                .ThenBy(d => (double)d.Value)
                .ToList();

            // This Id list becomes an IN filter. When the carrier has no active denominations the
            // list is empty and the count query matches nothing.
            var denominationIds = denominations.Select(d => d.Id).ToList();

            // جلب عدد الكروت لكل فئة في استعلام واحد
            var countDict = await _context.Cards
                .AsNoTracking()
                .Where(c => denominationIds.Contains(c.CardDenominationId) && c.Status == CardStatus.Available)
                .GroupBy(c => c.CardDenominationId)
                .Select(g => new { DenominationId = g.Key, Count = g.Count() })
                .ToListAsync();

            // A denomination with no available cards has no group in the count query, so
            // GetValueOrDefault supplies 0, e.g. counts {3: 12} with denominations 3 and 4 give 12
            // and 0.
            var counts = countDict.ToDictionary(x => x.DenominationId, x => x.Count);

            return denominations.Select(d => new DenominationInfo
            {
                DenominationId = d.Id,
                Value = d.Value,
                SalePrice = d.SalePrice,
                PurchasePrice = d.PurchasePrice,
                AvailableCount = counts.GetValueOrDefault(d.Id, 0)
            }).ToList();
        }

        /// <summary>
        /// إضافة فئة جديدة
        /// </summary>
        public async Task<(bool success, string message)> AddDenominationAsync(CardDenomination denomination)
        {
            // Only active rows count as duplicates. A value removed through
            // DeleteDenominationAsync, which only clears IsActive, can therefore be added again as
            // a new row.
            var exists = await _context.CardDenominations
                .AnyAsync(d => d.TelecomCompanyId == denomination.TelecomCompanyId && 
                              d.Value == denomination.Value && 
                              d.IsActive);

            if (exists)
                return (false, $"فئة {denomination.Value} د.ل موجودة مسبقاً لهذه الشركة");

            // CreatedAt is always set here in local time, replacing whatever the caller passed.
            denomination.CreatedAt = DateTime.Now;
            _context.CardDenominations.Add(denomination);
            await _context.SaveChangesAsync();
            
            // Logged after SaveChangesAsync, so the Id written to the audit is the one the save
            // assigned.
            AuditService.Log("CardDenominationCreate", "CardDenomination", denomination.Id, 
                $"{denomination.Value} د.ل", 
                new { denomination.TelecomCompanyId, denomination.Value, denomination.SalePrice, denomination.PurchasePrice });
            
            return (true, "تم إضافة الفئة بنجاح");
        }

        /// <summary>
        /// تحديث فئة
        /// </summary>
        public async Task<(bool success, string message)> UpdateDenominationAsync(CardDenomination denomination)
        {
            // FindAsync returns a tracked entity, so the property assignments below are what
            // SaveChangesAsync writes.
            var existing = await _context.CardDenominations.FindAsync(denomination.Id);
            if (existing == null)
                return (false, "الفئة غير موجودة");

            // The check excludes the row itself, so saving a denomination with its value unchanged
            // passes.
            var duplicate = await _context.CardDenominations
                .AnyAsync(d => d.TelecomCompanyId == denomination.TelecomCompanyId && 
                              d.Value == denomination.Value && 
                              d.Id != denomination.Id && 
                              d.IsActive);

            if (duplicate)
                return (false, $"فئة {denomination.Value} د.ل موجودة مسبقاً لهذه الشركة");

            // Only these four fields are copied from the argument; the stored company, IsActive
            // and CreatedAt keep their values.
            existing.Value = denomination.Value;
            existing.SalePrice = denomination.SalePrice;
            existing.PurchasePrice = denomination.PurchasePrice;
            existing.DisplayOrder = denomination.DisplayOrder;
            await _context.SaveChangesAsync();
            
            AuditService.Log("CardDenominationEdit", "CardDenomination", denomination.Id, 
                $"{denomination.Value} د.ل", 
                new { OldValue = denomination.Value, denomination.SalePrice, denomination.PurchasePrice });
            
            return (true, "تم تحديث الفئة بنجاح");
        }

        /// <summary>
        /// حذف فئة (تعطيل)
        /// </summary>
        public async Task<(bool success, string message)> DeleteDenominationAsync(int denominationId)
        {
            var denomination = await _context.CardDenominations.FindAsync(denominationId);
            if (denomination == null)
                return (false, "الفئة غير موجودة");

            // Only available cards block the delete. A denomination whose cards are all reserved
            // or sold can still be deactivated, and those cards keep pointing at it.
            var hasCards = await _context.Cards.AnyAsync(c => c.CardDenominationId == denominationId && c.Status == CardStatus.Available);
            
            if (hasCards)
                return (false, "لا يمكن حذف الفئة - يوجد كروت متاحة");

            // Soft delete: the row stays for the cards, batches and sales that reference it and
            // only drops out of the IsActive-filtered lists.
            denomination.IsActive = false;
            await _context.SaveChangesAsync();
            
            AuditService.Log("CardDenominationDelete", "CardDenomination", denominationId, 
                $"{denomination.Value} د.ل", null);
            
            return (true, "تم حذف الفئة بنجاح");
        }

        #endregion

        #region إدارة الدفعات والاستيراد

        /// <summary>
        /// جلب دفعات شركة
        /// </summary>
        public async Task<List<CardBatch>> GetBatchesByCompanyAsync(int companyId)
        {
            // Returns the active batches of one carrier, newest import first, with carrier and
            // denomination loaded for display.
            return await _context.CardBatches
                .AsNoTracking()
                .Where(b => b.TelecomCompanyId == companyId && b.IsActive)
                .Include(b => b.TelecomCompany)
                .Include(b => b.CardDenomination)
                .OrderByDescending(b => b.ImportedAt)
                .ToListAsync();
        }

        /// <summary>
        /// جلب دفعات فئة
        /// </summary>
        public async Task<List<CardBatch>> GetBatchesByDenominationAsync(int denominationId)
        {
            // There is no Include here, so the navigation properties of the returned batches are
            // not loaded.
            return await _context.CardBatches
                .AsNoTracking()
                .Where(b => b.CardDenominationId == denominationId && b.IsActive)
                .OrderByDescending(b => b.ImportedAt)
                .ToListAsync();
        }

        /// <summary>
        /// جلب دفعة بالمعرف
        /// </summary>
        public async Task<CardBatch?> GetBatchByIdAsync(int batchId)
        {
            // There is no IsActive filter, so deactivated batches are also returned by Id. Returns
            // null when the Id is absent.
            return await _context.CardBatches
                .AsNoTracking()
                .Include(b => b.TelecomCompany)
                .Include(b => b.CardDenomination)
                .FirstOrDefaultAsync(b => b.Id == batchId);
        }

        /// <summary>
        /// التحقق من وجود PINs مكررة (خارج المعاملات)
        /// </summary>
        public async Task<List<string>> CheckDuplicatePINsAsync(int companyId, List<string> pins)
        {
            // 1. البحث عن التكرار داخل الملف نفسه
            var duplicatesInList = pins.GroupBy(p => p)
                                       .Where(g => g.Count() > 1)
                                       .Select(g => g.Key)
                                       .ToList();

            // 2. جلب الـ PINs الموجودة مسبقاً في قاعدة البيانات
            var existingPINs = await _context.Cards
                .AsNoTracking()
                .Where(c => c.TelecomCompanyId == companyId && pins.Contains(c.PIN))
                .Select(c => c.PIN)
                .ToListAsync();

            // دمج القائمتين لإزالة التكرار
            return duplicatesInList.Union(existingPINs).Distinct().ToList();
        }

        /// <summary>
        /// استيراد كروت جديدة داخل دفعة واحدة بمعاملة واحدة آمنة
        /// </summary>
        public async Task<CardImportResult> ImportCardsAsync(int companyId, int denominationId, string batchName, List<string> pins, int? userId = null)
        {
            // Starts with Success false, so every early return below reports a failure with only
            // its message set.
            var result = new CardImportResult();

            // A null or empty list returns before anything touches the database.
            if (pins == null || pins.Count == 0)
            {
                result.Message = "لم يتم تقديم أي كروت للاستيراد";
                return result;
            }

            // تنظيف الـ PINs (إزالة الفراغات من الأطراف)
            pins = pins.Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            // PINs are trimmed and blank lines dropped before the other checks, so a file of only
            // whitespace lines ends here rather than at the format check.
            if (pins.Count == 0)
            {
                result.Message = "جميع الأسطر فارغة";
                return result;
            }

            // التحقق من أن جميع الـ PINs عبارة عن 13 خانة أرقام فقط
            var invalidPins = pins.Where(p => p.Length != 13 || !p.All(char.IsDigit)).ToList();
            // One bad PIN rejects the whole file, e.g. 500 lines with one 12-digit entry import
            // nothing. The message gives how many lines are bad, not which ones.
            if (invalidPins.Count > 0)
            {
                result.Message = $"تم رفض الاستيراد - {invalidPins.Count} كرت بصيغة غير صالحة (يجب 13 خانة أرقام فقط)";
                return result;
            }

            // التحقق من التكرار أولاً (خارج المعاملة لمنع التعطيل)
            var duplicates = await CheckDuplicatePINsAsync(companyId, pins);
            // The trimmed list is checked for repeats inside the file and against cards already
            // stored for this carrier only. Any hit rejects the file, and the offending PINs are
            // returned in DuplicatePINs.
            if (duplicates.Any())
            {
                result.DuplicatePINs = duplicates;
                result.DuplicateCount = duplicates.Count;
                result.Message = $"تم رفض الملف - وجدت {duplicates.Count} كروت مكررة";
                return result;
            }

            // التحقق من وجود الشركة والفئة خارج المعاملة
            var company = await _context.TelecomCompanies.FindAsync(companyId);
            var d = await _context.CardDenominations.FindAsync(denominationId);

            if (company == null || d == null)
            {
                result.Message = "الشركة أو الفئة غير موجودة";
                return result;
            }

            // Everything up to CommitAsync is one transaction, so if inserting the cards fails,
            // the batch row saved first is rolled back with them.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // التحقق من وجود المستخدم داخل المعاملة
                int? validUserId = null;
                // A missing, zero or unknown user id becomes null on the batch instead of failing
                // the insert, e.g. userId 0 or an Id with no Users row records a batch with no
                // importer.
                if (userId.HasValue && userId.Value > 0)
                {
                    var userExists = await _context.Users.AnyAsync(u => u.Id == userId.Value);
                    if (userExists)
                        validUserId = userId.Value;
                }

                // TotalCards is the count after trimming. SoldCards starts at 0 and is raised by
                // ConfirmCardSaleAsync on each sale from this batch.
                var batch = new CardBatch
                {
                    TelecomCompanyId = companyId,
                    CardDenominationId = denominationId,
                    Name = batchName,
                    TotalCards = pins.Count,
                    SoldCards = 0,
                    ImportedAt = DateTime.Now,
                    ImportedByUserId = validUserId,
                    IsActive = true
                };
                _context.CardBatches.Add(batch);
                // This save must run before the Select below; otherwise every card would copy the
                // default Id of the unsaved batch.
                await _context.SaveChangesAsync(); // حفظ لاستخراج مُعرف الدفعة

                // إنشاء الكروت
                var cards = pins.Select(pin => new Card
                {
                    BatchId = batch.Id,
                    TelecomCompanyId = companyId,
                    CardDenominationId = denominationId,
                    PIN = pin,
                    Status = CardStatus.Available,
                    CreatedAt = DateTime.Now
                }).ToList();

                // All the cards are inserted by one SaveChangesAsync, each with status Available.
                _context.Cards.AddRange(cards);
                await _context.SaveChangesAsync();

                await transaction.CommitAsync();

                result.Success = true;
                result.ImportedCount = pins.Count;
                result.Message = $"تم استيراد {pins.Count} كرت بنجاح";
                
                // The audit entry is written only after the commit, so a rolled-back import leaves
                // no audit entry.
                AuditService.Log("CardImport", "CardBatch", batch.Id, 
                    batchName, new { companyId, denominationId, count = pins.Count });
            }
            catch (Exception ex)
            {
                // Rollback discards both the batch and the cards. The message then uses the
                // innermost exception text, looking at most two levels deep, because EF Core wraps
                // database errors in DbUpdateException.
                await transaction.RollbackAsync();
                var msg = ex.Message;
                if (ex.InnerException != null) {
                    msg = ex.InnerException.Message;
                    if (ex.InnerException.InnerException != null) msg = ex.InnerException.InnerException.Message;
                }
                result.Message = "حدث خطأ أثناء الاستيراد: " + msg;
            }

            return result;
        }

        #endregion

        #region معالجة البيع

        /// <summary>
        /// حجز كرت للبيع (للإكسسيوار تحتاج userId صحيح - للـ UWP استخدم overload الآخر)
        /// </summary>
        public async Task<CardReservationResult> ReserveCardAsync(int companyId, int denominationId, int userId, string? machineId = null)
        {
            // Before picking a card, every reservation older than five minutes by the database
            // clock is reset, whichever terminal made it, so abandoned reservations go back into
            // stock here.
            var result = new CardReservationResult();

            // حجز آمن: نظف الحجوزات المنتهية، ثم رشح واحداً بـ WHERE على الـ Id نفسه
            await ReleaseStaleReservationsAsync();

            // userId يجب أن يكون موجوداً
            int? userIdValue = userId > 0 ? userId : null;

            // اختيار أول كرت متاح في الفئة
            var availableCard = await _context.Cards
                .AsNoTracking()
                .Where(c => c.TelecomCompanyId == companyId && c.CardDenominationId == denominationId && c.Status == CardStatus.Available)
                .OrderBy(c => c.Id)
                .Select(c => new { c.Id, c.PIN })
                .FirstOrDefaultAsync();

            // The pick is a plain read of the lowest available Id and holds no lock, so another
            // terminal can reserve the same card before the UPDATE below runs.
            if (availableCard == null)
            {
                result.Message = "لا يوجد كروت متاحة في هذه الفئة";
                return result;
            }

            // The conditional UPDATE is what claims the card: its WHERE clause also requires the
            // status column to still be 0, so when two terminals pick the same Id only one of them
            // changes a row. Without a machine id the machine column is cleared and the
            // placeholders shift, with {1} then holding the card Id.
            string sql = machineId != null
                ? "UPDATE Cards SET Status = 1, ReservedAt = GETDATE(), ReservedByUserId = {0}, ReservedByMachineId = {1} WHERE Id = {2} AND Status = 0"
                : "UPDATE Cards SET Status = 1, ReservedAt = GETDATE(), ReservedByUserId = {0}, ReservedByMachineId = NULL WHERE Id = {1} AND Status = 0";
            // SQLite has no GETDATE(): there the database's local clock stands in, as in ReleaseOlderThanAsync.
            if (!_context.Database.IsSqlServer()) sql = sql.Replace("GETDATE()", "datetime('now', 'localtime')");

            // The parameter order must match the placeholders of the chosen statement: user,
            // machine, card Id, or else user, card Id.
            object[] parameters = machineId != null
                ? new object[] { userIdValue!, machineId, availableCard.Id }
                : new object[] { userIdValue!, availableCard.Id };

            var affected = await _context.Database.ExecuteSqlRawAsync(sql, parameters);

            // نجح الحجز فقط إذا تغيّرت صف واحدة
            if (affected != 1)
            {
                // A lost race is reported the same way as an empty denomination; the method does
                // not retry with the next card.
                result.Message = "لا يوجد كروت متاحة في هذه الفئة";
                return result;
            }

            // الآن جلب الكرت الذي تم حجزه مع كل احتياجاته
            var card = await _context.Cards
                .Include(c => c.TelecomCompany)
                .Include(c => c.CardDenomination)
                .Include(c => c.Batch)
                .FirstOrDefaultAsync(c => c.Id == availableCard.Id);

            // The card is read back, tracked this time, with carrier, denomination and batch to
            // fill the result.
            if (card == null)
            {
                result.Message = "حدث خطأ أثناء حجز الكرت - لم يتم العثور عليه بعد الحجز";
                return result;
            }

            // CompanyName and the prices fall back to an empty string and 0 when a navigation did
            // not load.
            result.Success = true;
            result.CardId = card.Id;
            result.PIN = card.PIN;
            result.CompanyName = card.TelecomCompany?.NameAr ?? "";
            result.DenominationValue = card.CardDenomination?.Value ?? 0;
            result.SalePrice = card.CardDenomination?.SalePrice ?? 0;
            result.Message = "تم حجز الكرت بنجاح";

            return result;
        }

        /// <summary>
        /// حجز كرت للبيع (عشان UWP، userId nullable - يحل مشكلة المفتاح الخارجي)
        /// </summary>
        public async Task<CardReservationResult> ReserveCardAsync(int denominationId, int? userId)
        {
            // Follows the same steps as the overload above, but the pick filters only by
            // denomination, not by carrier. The machine column is always set to
            // Environment.MachineName, and a null, zero or negative userId is stored as null.
            var result = new CardReservationResult();

            // حجز آمن: نظف الحجوزات المنتهية، ثم رشح واحداً بـ WHERE على الـ Id نفسه
            await ReleaseStaleReservationsAsync();

            // userId يجب أن يكون موجوداً
            int? userIdValue = userId.HasValue && userId.Value > 0 ? userId.Value : null;

            // اختيار أول كرت متاح في الفئة
            var availableCard = await _context.Cards
                .AsNoTracking()
                .Where(c => c.CardDenominationId == denominationId && c.Status == CardStatus.Available)
                .OrderBy(c => c.Id)
                .Select(c => new { c.Id, c.PIN })
                .FirstOrDefaultAsync();

            if (availableCard == null)
            {
                result.Message = "لا يوجد كروت متاحة في هذه الفئة";
                return result;
            }

            // This statement always has three placeholders: user, this computer's name, card Id.
            // SQLite has no GETDATE(): there the database's local clock stands in, as in ReleaseOlderThanAsync.
            var sql = "UPDATE Cards SET Status = 1, ReservedAt = GETDATE(), ReservedByUserId = {0}, ReservedByMachineId = {1} WHERE Id = {2} AND Status = 0";
            if (!_context.Database.IsSqlServer()) sql = sql.Replace("GETDATE()", "datetime('now', 'localtime')");
            var affected = await _context.Database.ExecuteSqlRawAsync(sql, userIdValue!, Environment.MachineName, availableCard.Id);

            // نجح الحجز فقط إذا تغيّرت صف واحدة
            if (affected != 1)
            {
                // As in the other overload, losing the race to another terminal returns this
                // message with no retry.
                result.Message = "لا يوجد كروت متاحة في هذه الفئة";
                return result;
            }

            // الآن جلب الكرت الذي تم حجزه مع كل احتياجاته
            var card = await _context.Cards
                .Include(c => c.TelecomCompany)
                .Include(c => c.CardDenomination)
                .Include(c => c.Batch)
                .FirstOrDefaultAsync(c => c.Id == availableCard.Id);

            if (card == null)
            {
                result.Message = "حدث خطأ أثناء حجز الكرت - لم يتم العثور عليه بعد الحجز";
                return result;
            }

            result.Success = true;
            result.CardId = card.Id;
            result.PIN = card.PIN;
            result.CompanyName = card.TelecomCompany?.NameAr ?? "";
            result.DenominationValue = card.CardDenomination?.Value ?? 0;
            result.SalePrice = card.CardDenomination?.SalePrice ?? 0;
            result.Message = "تم حجز الكرت بنجاح";

            return result;
        }

        /// <summary>
        /// تأكيد البيع وتسجيل عملية البيع تلقائياً
        /// </summary>
        public async Task<(bool success, string message)> ConfirmCardSaleAsync(long cardId, int userId, int? saleId = null)
        {
            // One timestamp is used for both the sale row and the card's SoldAt, so the two always
            // match.
            var now = DateTime.Now;
            var card = await _context.Cards
                .Include(c => c.CardDenomination)
                .FirstOrDefaultAsync(c => c.Id == cardId);
            if (card == null)
                return (false, "الكرت غير موجود");
            // Only a reserved card can be sold; an available or already sold card is refused, with
            // its current status in the message.
            if (card.Status != CardStatus.Reserved)
                return (false, $"الكرت ليس في حالة حجز (الحالة الحالية: {card.Status})");

            // The sale the card went out on is kept on the card row itself.
            // استخدام Update مباشر بدون تحميل الكائن لتجنب DBConcurrencyException
            var updated = await _context.Cards
                .Where(c => c.Id == cardId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.Status, CardStatus.Sold)
                    .SetProperty(c => c.SaleId, saleId)
                    .SetProperty(c => c.SoldAt, now)
                    .SetProperty(c => c.SoldByUserId, userId)
                    .SetProperty(c => c.ReservedByUserId, (int?)null)
                    .SetProperty(c => c.ReservedByMachineId, (string?)null));

            // ExecuteUpdateAsync runs immediately in the database and bypasses the tracker. The
            // loaded card keeps its old values, but none of its properties are marked as changed,
            // so the later SaveChangesAsync does not write them back. The update filters on Id
            // alone.
            if (updated == 0)
                return (false, "فشل تأكيد البيع - الكرت تغيّرت حالته");

            // تحديث عدد الدفعة
            if (card.BatchId > 0)
            {
                // The batch's SoldCards is raised in memory and saved below. A card whose batch row
                // no longer exists changes no counter.
                var batch = await _context.CardBatches.FindAsync(card.BatchId);
                if (batch != null)
                    batch.SoldCards++;
            }

            // This save writes the batch counter; the card's new status was already written above.
            await _context.SaveChangesAsync();

            AuditService.Log("CardSale", "Card", (int)cardId, card.PIN, new { userId, saleId });

            return (true, "تم تأكيد البيع بنجاح");
        }

        /// <summary>
        /// تأكيد البيع (للتوافق مع الكود القديم)
        /// </summary>
        public async Task<(bool success, string message)> ConfirmCardSaleAsync(int cardId)
        {
            // Passes userId 0 and no saleId, so the card keeps no sale and SoldByUserId is stored
            // as 0.
            return await ConfirmCardSaleAsync(cardId, 0);
        }

        /// <summary>
        /// إعادة الحجز إلى متاح (إلغاء الحجز)
        /// </summary>
        public Task<(bool success, string message)> CancelCardReservationAsync(long cardId)
        {
            // A null token skips the owner check, so this overload can release any reserved card.
            return CancelCardReservationAsync(cardId, null);
        }

        /// <summary>
        /// إعادة الحجز إلى متاح (إلغاء الحجز)
        /// </summary>
        public async Task<(bool success, string message)> CancelCardReservationAsync(long cardId, string? ownerToken)
        {
            // FindAsync returns a tracked entity whose status is only read here; the release
            // itself is done by the raw UPDATE below.
            var card = await _context.Cards.FindAsync(cardId);
            if (card == null)
                return (false, "الكرت غير موجود");
            if (card.Status != CardStatus.Reserved)
                return (false, "الكرت ليس محجوزاً");

            // عشان ما نلغيش حجز شخص ثاني بالغلط
            if (ownerToken != null && !string.Equals(card.ReservedByMachineId, ownerToken, StringComparison.Ordinal))
                return (false, "لا يمكن إلغاء حجز كرت مملوك لمستخدم آخر");

            // The UPDATE matches on Id only and resets the card to status 0 with its reservation
            // columns cleared. Zero affected rows therefore means the row no longer exists.
            var affected = await _context.Database.ExecuteSqlRawAsync(
                "UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Id = {0}", cardId);

            return affected == 0 ? (false, "فشل إلغاء الحجز") : (true, "تم إلغاء الحجز");
        }

        /// <summary>
        /// إعادة الحجز إلى متاح (إلغاء الحجز) - يرجع عدد الصفوف المتأثرة
        /// </summary>
        public async Task<(bool success, string message)> CancelReservationAsync(int cardId)
        {
            // The int Id widens to long and goes to the single-argument overload, so there is no
            // owner check.
            return await CancelCardReservationAsync(cardId);
        }

        /// <summary>
        /// إطلاق جميع حجوزات مستخدم معين (عند تسجيل الخروج) مع مراعاة المعرف المزدوج (USERID + MACHINENAME)
        /// </summary>
        public async Task<int> CancelAllUserReservationsAsync(int userId, string? machineId = null)
        {
            // إذا تم تمرير machineId فإن الحجوزات الخاصة بالمستخدم تعتبر (UerId + Machine)
            // لكن إذا كان الحجز تاركاً (machineId == NULL) يمكن إطلاقه أي مستخدم في نفس الجهاز.
            string sql;
            // With a machine id, the user's reservations on that machine and those with no machine
            // recorded are released, while the same user's reservations on other machines stay.
            // E.g. user 7 holding cards on this machine, on no machine and on another machine gets
            // two released. The return value is the number of rows reset.
            if (machineId != null)
            {
                sql = "UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Status = 1 AND ReservedByUserId = {0} AND (ReservedByMachineId = {1} OR ReservedByMachineId IS NULL)";
                return await _context.Database.ExecuteSqlRawAsync(sql, userId, machineId);
            }
            else
            {
                // Without a machine id, every reservation of the user is released, on any machine.
                sql = "UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Status = 1 AND ReservedByUserId = {0}";
                return await _context.Database.ExecuteSqlRawAsync(sql, userId);
            }
        }

        /// <summary>
        /// إطلاق جميع حجوزات مستخدم أو جهاز معين (عند تسجيل الخروج) - الإصدار القديم
        /// </summary>
        public async Task<int> ReleaseMachineReservationsAsync(string machinePrefix)
        {
            // إطلاق الحجوزات التي تخص (جهاز محدد + مستخدم معين)
            // أو (جهاز محدد + حجوزات قديمة غير موروثة من النسخ السابقة)
            string sql = @"UPDATE Cards 
                           SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL 
                           WHERE Status = 1 
                           AND (
                                (ReservedByMachineId = {0}) OR 
                                (ReservedByMachineId = '' AND ReservedByUserId LIKE {0} + ':%')
                               )";
            // Releases reserved rows whose machine column equals the prefix exactly, plus the rows
            // matched by the second condition. The prefix is passed once as {0} and used in both
            // places.
            return await _context.Database.ExecuteSqlRawAsync(sql, machinePrefix);
        }

        /// <summary>
        /// Shared by the two public release methods. Ages are counted in whole minutes: maxAge is
        /// rounded and held to at least 1, e.g. 30 seconds rounds to 0 and becomes 1, 90 seconds
        /// gives 2, and 10 minutes gives 10.
        /// </summary>
        /// <summary>
        /// Both ReserveCardAsync overloads start here: holds older than five minutes go back into stock.
        /// SQLite has no DATEADD: there ReleaseOlderThanAsync releases the same five minutes.
        /// </summary>
        private async Task ReleaseStaleReservationsAsync()
        {
            if (_context.Database.IsSqlServer())
                await _context.Database.ExecuteSqlRawAsync(
                    "UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Status = 1 AND ReservedAt < DATEADD(minute, -5, GETDATE())");
            else
                await ReleaseOlderThanAsync(TimeSpan.FromMinutes(5), legacyOnly: false);
        }

        private Task<int> ReleaseOlderThanAsync(TimeSpan maxAge, bool legacyOnly)
        {
            // minute granularity؛ أرضيّة دقيقة واحدة
            var minutes = (int)Math.Max(1, Math.Round(maxAge.TotalMinutes));

            // legacyOnly = تنظيف الحجوزات التي جاءت من نسخة قديمة وما عنده ReservedByMachineId
            var extra = legacyOnly ? " AND ReservedByMachineId IS NULL" : string.Empty;

            // صيغة التاريخ حسب مزود قاعدة البيانات (SQL Server أو SQLite)
            var sql = _context.Database.IsSqlServer()
                ? $"UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Status = 1{extra} AND ReservedAt < DATEADD(minute, -{{0}}, GETDATE())"
                : $"UPDATE Cards SET Status = 0, ReservedAt = NULL, ReservedByUserId = NULL, ReservedByMachineId = NULL WHERE Status = 1{extra} AND ReservedAt < datetime('now', 'localtime', '-' || {{0}} || ' minutes')";

            // The doubled braces in the interpolated strings leave a literal {0}, which
            // ExecuteSqlRawAsync fills with minutes as a parameter, so only extra is pasted into
            // the SQL text. The SQLite branch compares against local time, matching GETDATE on SQL
            // Server.
            return _context.Database.ExecuteSqlRawAsync(sql, minutes);
        }

        /// <summary>
        /// إطلاق الحجوزات القديمة التي جاءت من بذور أو نسخة قديمة ولم يلغها أحد
        /// (آمن للتشغيل عند بدء التطبيق)
        /// </summary>
        public Task<int> ReleaseLegacyReservationsAsync(TimeSpan maxAge)
            => ReleaseOlderThanAsync(maxAge, legacyOnly: true);

        /// <summary>
        /// إطلاق أي حجز قديم اعتبرناه متوقفاً (يشمل الجديد مما قد يعطل المستخدم)
        /// </summary>
        public Task<int> CleanupExpiredReservationsAsync(TimeSpan maxAge)
            => ReleaseOlderThanAsync(maxAge, legacyOnly: false);

        /// <summary>
        /// الحصول على عدد الكروت المتاحة
        /// </summary>
        public async Task<int> GetAvailableCountAsync(int companyId, int denominationId)
        {
            // Counts in the database for one carrier and denomination; reserved cards are not
            // counted as available.
            return await _context.Cards
                .AsNoTracking()
                .CountAsync(c => c.TelecomCompanyId == companyId && 
                                c.CardDenominationId == denominationId && 
                                c.Status == CardStatus.Available);
        }

        #endregion

        #region التقارير

        /// <summary>
        /// جلب الكروت المباعة بواسطة مستخدم معين في فترة زمنية
        /// </summary>
        public async Task<List<Card>> GetSoldCardsByUserAsync(int userId, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Only cards with sold status are returned. Both date filters are optional, and both
            // bounds are inclusive.
            var query = _context.Cards
                .AsNoTracking()
                .Where(c => c.SoldByUserId == userId && c.Status == CardStatus.Sold);

            if (fromDate.HasValue)
                query = query.Where(c => c.SoldAt >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(c => c.SoldAt <= toDate.Value);

            return await query
                .Include(c => c.TelecomCompany)
                .Include(c => c.CardDenomination)
                .OrderByDescending(c => c.SoldAt)
                .ToListAsync();
        }

        /// <summary>
        /// جلب إحصائيات كروت اليوم لمستخدم
        /// </summary>
        public async Task<List<Card>> GetTodaySoldCardsByUserAsync(int userId)
        {
            // The range runs from today's midnight to tomorrow's midnight. Because the upper bound
            // is inclusive, a sale stamped exactly at the next midnight is included too.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            return await GetSoldCardsByUserAsync(userId, today, tomorrow);
        }

        /// <summary>
        /// جلب آخر الكروت المباعة
        /// </summary>
        public async Task<List<Card>> GetRecentSoldCardsAsync(int count = 10)
        {
            // count limits the rows after ordering by SoldAt, newest first; a count of 0 returns
            // an empty list.
            return await _context.Cards
                .AsNoTracking()
                .Where(c => c.Status == CardStatus.Sold)
                .Include(c => c.TelecomCompany)
                .Include(c => c.CardDenomination)
                .OrderByDescending(c => c.SoldAt)
                .Take(count)
                .ToListAsync();
        }

        #endregion

        #region خدمات إضافية

        /// <summary>
        /// جلب معلومات كرت بالمعرف
        /// </summary>
        public async Task<Card?> GetCardByIdAsync(long cardId)
        {
            // Returns the card untracked, with carrier, denomination and batch loaded, or null
            // when no card has the Id.
            return await _context.Cards
                .AsNoTracking()
                .Include(c => c.TelecomCompany)
                .Include(c => c.CardDenomination)
                .Include(c => c.Batch)
                .FirstOrDefaultAsync(c => c.Id == cardId);
        }

        /// <summary>
        /// تسجيل طباعة (إذا احتجت)
        /// </summary>
        public async Task<(bool success, string message)> RecordCardPrintAsync(long cardId)
        {
            // Writes LastPrintedAt and counts the print directly without loading the card, whatever
            // its status. A second call overwrites the earlier time.
            var now = DateTime.Now;
            var updated = await _context.Cards
                .Where(c => c.Id == cardId)
                .ExecuteUpdateAsync(c => c.SetProperty(x => x.LastPrintedAt, now).SetProperty(x => x.PrintCount, x => x.PrintCount + 1));

            // Zero rows updated happens only when no card has this Id.
            return updated == 0
                ? (false, "الكرت غير موجود")
                : (true, "تم التسجيل");
        }

        #endregion

        #region الإحصائيات

        /// <summary>
        /// جلب إحصائيات الكروت لكل شركة (Available / Reserved / Sold)
        /// </summary>
        public async Task<Dictionary<int, (int available, int reserved, int sold)>> GetCardStatsByCompanyAsync()
        {
            // One grouped query counts the three statuses per carrier. A carrier with no cards has
            // no entry in the dictionary, so callers need a fallback for missing keys.
            var stats = await _context.Cards
                .AsNoTracking()
                .GroupBy(c => c.TelecomCompanyId)
                .Select(g => new
                {
                    CompanyId = g.Key,
                    Available = g.Count(c => c.Status == CardStatus.Available),
                    Reserved = g.Count(c => c.Status == CardStatus.Reserved),
                    Sold = g.Count(c => c.Status == CardStatus.Sold)
                })
                .ToListAsync();

            return stats.ToDictionary(s => s.CompanyId, s => (s.Available, s.Reserved, s.Sold));
        }

        /// <summary>
        /// جلب إحصائيات الكروت حسب الفئة لشركة معينة
        /// </summary>
        public async Task<Dictionary<int, (int available, int reserved, int sold)>> GetCardStatsByDenominationAsync(int companyId)
        {
            // Uses the same grouping as the per-carrier stats, limited to one carrier and keyed by
            // denomination Id. Denominations without cards are absent, and inactive denominations
            // that still have cards are included.
            var stats = await _context.Cards
                .AsNoTracking()
                .Where(c => c.TelecomCompanyId == companyId)
                .GroupBy(c => c.CardDenominationId)
                .Select(g => new
                {
                    DenominationId = g.Key,
                    Available = g.Count(c => c.Status == CardStatus.Available),
                    Reserved = g.Count(c => c.Status == CardStatus.Reserved),
                    Sold = g.Count(c => c.Status == CardStatus.Sold)
                })
                .ToListAsync();

            return stats.ToDictionary(s => s.DenominationId, s => (s.Available, s.Reserved, s.Sold));
        }

        #endregion
    }
}
