/*
 * Manages mobile staff accounts and their permission rows for the admin screen: listing, adding,
 * editing, enabling or disabling, and deleting them through the injected AppDbContext. Each public
 * mutator catches its exceptions and returns a success flag with an Arabic message, and each
 * successful change is written to AuditService. Passwords go through PasswordMaintenance, which
 * tells whether a value is the seed password, prepares a value for storage, and reports whether an
 * account is stopped for safety. A stopped account returns to work only when UpdateAsync saves a
 * new password, not through SetActiveAsync. Add, update and delete wrap their user and permission
 * writes in one database transaction.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// إدارة موظفي الموبايل وصلاحياتهم.
/// </summary>
public class MobileUserService : IMobileUserService
{
    /// <summary>
    /// One context per service instance; the entities that UpdateAsync, SetActiveAsync and
    /// DeleteAsync load are tracked by it and saved through it.
    /// </summary>
    private readonly AppDbContext _context;

    public MobileUserService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// إن لم يُنشأ جدول الموبايل بعد (قاعدة أقدم لم تُحدَّث) يرجع false.
    /// </summary>
    public async Task<bool> IsMobileReadyAsync()
    {
        try
        {
            // Probes the table with a one-row Id query; any exception, not only a missing-table
            // error, is reported as not ready.
            await _context.MobileUsers.AsNoTracking().Select(u => u.Id).FirstOrDefaultAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>القائمة للأدمن: بيانات كل موظف + صلاحياته + هل هو موقوف أمنياً.</summary>
    public async Task<List<MobileUserWithPermissions>> GetAllAsync()
    {
        var users = await _context.MobileUsers.AsNoTracking().OrderBy(u => u.Id).ToListAsync();

        // صلاحيّات كل الموظفين دفعة واحدة — بلا استعلام لكلٍّ منهم
        var perms = await _context.MobileUserPermissions.AsNoTracking().ToListAsync();
        // Keyed by UserId, so a user without a permission row shows up as a failed TryGetValue
        // instead of needing a second query.
        var byUser = perms.ToDictionary(p => p.UserId);

        // A user with no permission row gets a fresh MobileUserPermission that carries only
        // UserId, with every flag at its type default; it is not added to the context, so nothing
        // is saved here.
        var rows = users.Select(u => new MobileUserWithPermissions
        {
            User = u,
            Permissions = byUser.TryGetValue(u.Id, out var p)
                ? p
                : new MobileUserPermission { UserId = u.Id } // احتياط: موظف بلا صف صلاحيّات
        }).ToList();

        // هل الموظف موقوف لأن كلمة مروره لا تزال الافتراضيّة؟
        foreach (var row in rows)
            row.StoppedForSafety = await PasswordMaintenance.IsStoppedSeedAsync(row.User);

        // StoppedForSafety was filled by one awaited PasswordMaintenance check per user, run one
        // after another.
        return rows;
    }

    /// <summary>
    /// إضافة موظف وصلاحياته. يعيد هوية الموظف الجديد ليظهر في القائمة.
    /// </summary>
    public async Task<(bool Success, string Message, int UserId)> AddAsync(
        string username, string password, string displayName, bool isAdmin,
        MobileUserPermission permissions, int? linkedUserId = null)
    {
        // Every validation failure returns UserId 0, and so does any exception, which also passes
        // along its message text.
        try
        {
            // Username and display name are trimmed and null becomes empty, so " cashier1 " is
            // checked and stored as "cashier1"; the password is never trimmed.
            var user = username?.Trim() ?? string.Empty;
            var name = displayName?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(user)) return (false, "أدخل اسم الدخول", 0);
            if (string.IsNullOrWhiteSpace(password)) return (false, "أدخل كلمة المرور", 0);
            if (string.IsNullOrWhiteSpace(name)) return (false, "أدخل اسم الموظف", 0);
            // The space check runs on the trimmed name, so only inner spaces are rejected.
            if (user.Contains(' ')) return (false, "اسم الدخول بلا مسافات", 0);

            // نتحقّق من الأطوال قبل الحفظ فتصل رسالة عربيّة بدل استثناء EF العام.
            if (user.Length > 50) return (false, "اسم الدخول طويل — 50 حرفاً كحدّ أقصى", 0);
            // The password limit applies to the raw input, before any storage preparation.
            if (password.Length > 100) return (false, "كلمة المرور طويلة — 100 حرف كحدّ أقصى", 0);
            if (name.Length > 100) return (false, "اسم الموظف طويل جداً", 0);

            var taken = await _context.MobileUsers
                .AsNoTracking().AnyAsync(u => u.Username == user);
            // Usernames already in use are refused before anything is inserted.
            if (taken) return (false, "اسم الدخول مستعمل — اختر غيره", 0);

            // تُجزَّأ كلمة المرور حيث تقرأ واجهة الهاتف المجزّأ؛ قيمة الحساب المزروع تُحفظ
            // كما هي ليوقفه فحص الإقلاع
            var stored = await PasswordMaintenance.IsSeedValueForAsync(user, password)
                ? password
                : await PasswordMaintenance.PrepareForStorageAsync(_context, password, null);

            var entity = new MobileUser
            {
                Username = user,
                Password = stored,
                DisplayName = name,
                Role = isAdmin ? "admin" : "user",
                IsActive = true,
                LinkedUserId = linkedUserId
            };

            // الموظف والصلاحيّات معاً أو لا هذا ولا ذاك
            using var tx = await _context.Database.BeginTransactionAsync();
            _context.MobileUsers.Add(entity);
            // This first save assigns entity.Id, which the permission row needs as its UserId;
            // both saves run inside tx, so a failure before CommitAsync leaves neither row once tx
            // is disposed.
            await _context.SaveChangesAsync();

            // The caller's permissions object is itself inserted, and its UserId is overwritten.
            permissions.UserId = entity.Id;
            _context.MobileUserPermissions.Add(permissions);
            await _context.SaveChangesAsync();
            await tx.CommitAsync();

            // The audit entry is written only after the commit, so a failed add leaves no log.
            AuditService.Log("UserCreate", "User", entity.Id, $"موظف موبايل: {name}",
                new { entity.Username, entity.Role });
            return (true, $"تم إضافة «{name}»", entity.Id);
        }
        catch (Exception ex)
        {
            return (false, "تعذّر الحفظ: " + ex.Message, 0);
        }
    }

    /// <summary>
    /// تعديل موظف وصلاحياته. كلمة المرور تُبدّل فقط لو كُتبت قيمة جديدة —
    /// وتُرفض إن كانت هي الكلمة الافتراضيّة القديمة نفسها.
    /// </summary>
    public async Task<(bool Success, string Message)> UpdateAsync(
        int userId, string displayName, bool isAdmin, string? newPassword,
        MobileUserPermission permissions, int? linkedUserId = null)
    {
        try
        {
            // The username cannot be changed here; a null, empty or whitespace-only newPassword
            // keeps the stored password.
            var name = displayName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name)) return (false, "أدخل اسم الموظف");
            if (name.Length > 100) return (false, "اسم الموظف طويل جداً");
            // The length is checked only when a password is given, so whitespace-only input passes
            // and counts as no change.
            if (!string.IsNullOrWhiteSpace(newPassword) && newPassword.Length > 100)
                return (false, "كلمة المرور طويلة — 100 حرف كحدّ أقصى");

            var user = await _context.MobileUsers.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return (false, "الموظف غير موجود");

            var passwordGiven = !string.IsNullOrWhiteSpace(newPassword);
            // Re-entering the seed value is refused before anything on the account is modified.
            if (passwordGiven && await PasswordMaintenance.IsSeedValueForAsync(user.Username, newPassword!))
                return (false, "هذه كلمة المرور القديمة نفسها — اكتب كلمة جديدة");

            // كلمة جديدة تعيد الحساب من الإيقاف الأمني فيعود للعمل
            var bringBack = passwordGiven && await PasswordMaintenance.IsStoppedSeedAsync(user);
            // The account's current stored password is passed along with the new one; stored stays
            // null when none was given and is then never assigned.
            var stored = passwordGiven
                ? await PasswordMaintenance.PrepareForStorageAsync(_context, newPassword, user.Password)
                : null;

            using var tx = await _context.Database.BeginTransactionAsync();

            // These edits come after bringBack was decided, while user still held its old
            // password.
            user.DisplayName = name;
            user.Role = isAdmin ? "admin" : "user";
            // LinkedUserId is always overwritten, so a caller that omits it clears an existing
            // link.
            user.LinkedUserId = linkedUserId;
            if (passwordGiven) user.Password = stored;
            if (bringBack) user.IsActive = true;

            var current = await _context.MobileUserPermissions.FirstOrDefaultAsync(p => p.UserId == userId);
            // A missing permission row is created from the caller's object; an existing tracked
            // row has its values copied onto it, so EF updates it in place.
            if (current == null)
            {
                permissions.UserId = userId;
                _context.MobileUserPermissions.Add(permissions);
            }
            else CopyPermissions(permissions, current);

            // One save writes the user and permission changes together inside tx.
            await _context.SaveChangesAsync();
            await tx.CommitAsync();

            AuditService.Log("UserEdit", "User", userId, $"موظف موبايل: {name}",
                new { user.Role, passwordChanged = passwordGiven, reenabled = bringBack });
            return (true, bringBack ? "تم حفظ كلمة المرور الجديدة وعاد الحساب للعمل" : "تم حفظ التعديلات");
        }
        catch (Exception ex)
        {
            return (false, "تعذّر الحفظ: " + ex.Message);
        }
    }

    /// <summary>حجب الموظف أو تفعيله. موظف موقوف أمنياً لن يُفعَّل بخانة واحدة.</summary>
    public async Task<(bool Success, string Message)> SetActiveAsync(int userId, bool isActive)
    {
        try
        {
            var user = await _context.MobileUsers.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return (false, "الموظف غير موجود");

            // Only enabling is blocked for a stopped account; disabling always goes through, as a
            // single-row save with no transaction.
            if (isActive && await PasswordMaintenance.IsStoppedSeedAsync(user))
                return (false, "هذا الحساب موقوف للأمان — اكتب له كلمة مرور جديدة ثم اضغط «حفظ التعديلات» فيعود للعمل");

            user.IsActive = isActive;
            await _context.SaveChangesAsync();

            AuditService.Log("UserEdit", "User", userId, $"موظف موبايل: {user.DisplayName}",
                new { isActive });
            return (true, isActive ? "تم تفعيل الموظف" : "تم حجب الموظف — لن يدخل من هاتفه");
        }
        catch (Exception ex)
        {
            return (false, "تعذّر التغيير: " + ex.Message);
        }
    }

    /// <summary>
    /// حذف الموظف نهائياً مع صلاحياته.
    /// </summary>
    public async Task<(bool Success, string Message)> DeleteAsync(int userId)
    {
        try
        {
            var user = await _context.MobileUsers.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return (false, "الموظف غير موجود");

            using var tx = await _context.Database.BeginTransactionAsync();

            // The permission rows are removed in the same save as the user, all inside tx.
            var perms = await _context.MobileUserPermissions.Where(p => p.UserId == userId).ToListAsync();
            if (perms.Count > 0) _context.MobileUserPermissions.RemoveRange(perms);

            _context.MobileUsers.Remove(user);
            await _context.SaveChangesAsync();
            await tx.CommitAsync();

            AuditService.Log("UserDelete", "User", userId, $"موظف موبايل: {user.DisplayName}",
                new { user.Username });
            return (true, $"تم حذف «{user.DisplayName}»");
        }
        catch (Exception)
        {
            // Any failure returns this fixed message without the exception text, pointing the
            // admin to disabling the employee instead.
            return (false, "تعذّر الحذف — جرّب حجب الموظف بدل حذفه");
        }
    }

    /// <summary>نسخ قيم الصلاحيّات من النموذج المعدَّل إلى الصف المحفوظ.</summary>
    private static void CopyPermissions(MobileUserPermission from, MobileUserPermission to)
    {
        // Only the flag columns are copied, and `to` keeps its own key and UserId; a flag missing
        // from this list is not updated by UpdateAsync.
        to.CanAccessSales = from.CanAccessSales;
        to.CanAccessReturns = from.CanAccessReturns;
        to.CanAccessInventory = from.CanAccessInventory;
        to.CanAccessStocktake = from.CanAccessStocktake;
        to.CanAccessShortages = from.CanAccessShortages;
        to.CanAccessPurchases = from.CanAccessPurchases;
        to.CanAccessShortPurchase = from.CanAccessShortPurchase;
        to.CanManageUsers = from.CanManageUsers;
        to.CanEditSalePrice = from.CanEditSalePrice;
        to.CanEditReturnPrice = from.CanEditReturnPrice;
        to.CanUseSplitPayment = from.CanUseSplitPayment;
        to.CanAddProduct = from.CanAddProduct;
        to.CanEditProductName = from.CanEditProductName;
        to.CanViewBarcode = from.CanViewBarcode;
        to.CanUseBulkBarcode = from.CanUseBulkBarcode;
        to.CanDeleteGroupedBarcode = from.CanDeleteGroupedBarcode;
        to.CanFillProduct = from.CanFillProduct;
        to.CanDeletePackaging = from.CanDeletePackaging;
        to.CanViewQuantity = from.CanViewQuantity;
        to.CanEditQuantity = from.CanEditQuantity;
        to.HideQuantityValue = from.HideQuantityValue;
        to.CanViewPurchasePrice = from.CanViewPurchasePrice;
        to.CanEditPurchasePrice = from.CanEditPurchasePrice;
        to.CanViewSalePrice = from.CanViewSalePrice;
        to.CanEditInventorySalePrice = from.CanEditInventorySalePrice;
        to.CanViewProfitMargin = from.CanViewProfitMargin;
        to.CanViewExpiry = from.CanViewExpiry;
        to.CanEditExpiry = from.CanEditExpiry;
        to.CanAddCustomShortage = from.CanAddCustomShortage;
        to.CanDeleteCustomShortage = from.CanDeleteCustomShortage;
        to.CanRemovePurchasedShortages = from.CanRemovePurchasedShortages;
        to.PurchaseUseLargestPackaging = from.PurchaseUseLargestPackaging;
        to.CanAccessCustomers = from.CanAccessCustomers;
        to.CanAccessSuppliers = from.CanAccessSuppliers;
        to.CanAccessExpenses = from.CanAccessExpenses;
        to.CanAccessTreasury = from.CanAccessTreasury;
        to.CanAccessInvoices = from.CanAccessInvoices;
        to.CanAccessStatistics = from.CanAccessStatistics;
    }
}
