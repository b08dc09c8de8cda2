/*
 * Manages staff accounts and login settings through the shared EF Core context. Settings reads go
 * through GetSettingsAsync, which inserts a default row with login turned off the first time none
 * exists; the login-enabled and admin password checks build on it. Employee lookups read without
 * tracking and include each user's permission row, and lists count only users whose Id is above
 * zero. A new employee is saved before its permission row so that the generated Id can be used as
 * the permission's UserId. Deletion runs the linked-record checks in CanDeleteEmployeeAsync first
 * and removes the user only when none match.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة إدارة كلمات مرور الأدمن والموظفين
    /// </summary>
    public class UserService : IUserService
    {
        // =============================================
        // ==== Dependencies ====
        // =============================================

        private readonly AppDbContext _context;

        /// <summary>
        /// Static, so every UserService instance shares one gate with a count of one. Only one
        /// settings read-or-create runs at a time in the process, which keeps two concurrent
        /// callers from both finding no row and both inserting a default one.
        /// </summary>
        private static readonly SemaphoreSlim _settingsSemaphore = new(1, 1);

        // =============================================
        // ==== Constructor ====
        // =============================================

        public UserService(AppDbContext context)
        {
            _context = context;
        }

        // =============================================
        // ==== Settings Operations ====
        // =============================================

        /// <summary>
        /// جلب إعدادات المستخدم (كلمات المرور) - استعلام مستقل آمن
        /// </summary>
        public async Task<CompanySettings?> GetSettingsAsync()
        {
            // The wait happens before the try block, so the Release in finally runs only after the
            // wait has succeeded.
            await _settingsSemaphore.WaitAsync();
            try
            {
                // Reads without tracking and takes whichever row comes first, so the service acts
                // as if there is at most one settings row.
                var settings = await _context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                if (settings == null)
                {
                    // The first-use defaults turn login off, so GetLoginEnabledAsync returns false
                    // until the setting is changed.
                    settings = new CompanySettings
                    {
                        IsLoginEnabled = false,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now
                    };

                    // The new row is saved while the gate is still held, so any later call finds
                    // it and does not insert another.
                    _context.CompanySettings.Add(settings);
                    await _context.SaveChangesAsync();
                }

                return settings;
            }
            finally
            {
                _settingsSemaphore.Release();
            }
        }

        /// <summary>
        /// جلب حالة تفعيل تسجيل الدخول
        /// </summary>
        public async Task<bool> GetLoginEnabledAsync()
        {
            var settings = await GetSettingsAsync();
            // A null settings object also yields false, so login counts as disabled whenever no
            // settings can be read.
            return settings?.IsLoginEnabled ?? false;
        }

        /// <summary>
        /// هل توجد كلمة مرور للأدمن
        /// </summary>
        public async Task<bool> HasAdminPasswordAsync()
        {
            var settings = await GetSettingsAsync();
            // A whitespace-only value counts as no password, matching the check in
            // ValidateAdminPasswordAsync.
            return !string.IsNullOrWhiteSpace(settings?.AdminPassword);
        }

        /// <summary>
        /// حفظ كلمة مرور الأدمن مشفّرة؛ الفارغة تمسحها.
        /// </summary>
        public async Task<bool> SaveAdminPasswordAsync(string adminPassword)
        {
            // The row is read (and created on first use) through GetSettingsAsync, then written
            // with tracking.
            var current = await GetSettingsAsync();
            var settings = await _context.CompanySettings.FirstAsync(s => s.Id == current.Id);
            settings.AdminPassword = string.IsNullOrWhiteSpace(adminPassword) ? null : PasswordHash.Hash(adminPassword);
            settings.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
            AuditService.Log("AdminPasswordChange", "CompanySettings", settings.Id, null, null);
            return true;
        }

        /// <summary>
        /// حفظ حالة تفعيل تسجيل الدخول
        /// </summary>
        public async Task SaveLoginEnabledAsync(bool isEnabled)
        {
            var current = await GetSettingsAsync();
            var settings = await _context.CompanySettings.FirstAsync(s => s.Id == current.Id);
            settings.IsLoginEnabled = isEnabled;
            settings.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
            AuditService.Log("LoginEnabledChange", "CompanySettings", settings.Id, null, new { IsLoginEnabled = isEnabled });
        }

        // =============================================
        // ==== Employee Operations ====
        // =============================================

        public async Task<List<User>> GetAllEmployeesAsync()
        {
            // Rows with Id zero or below are left out of the employee list. Ordering by Id keeps
            // the list in a stable order between calls.
            return await _context.Users
                .AsNoTracking()
                .Include(u => u.Permission)
                .Where(u => u.Id > 0)
                .OrderBy(u => u.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Unlike GetAllEmployeesAsync, this lookup has no Id filter, so it can return a row whose
        /// Id is zero or below.
        /// </summary>
        public async Task<User?> GetEmployeeByIdAsync(int userId)
        {
            return await _context.Users
                .AsNoTracking()
                .Include(u => u.Permission)
                .FirstOrDefaultAsync(u => u.Id == userId);
        }

        /// <summary>
        /// Matches the username exactly as the database compares it and, like the Id lookup, does
        /// not skip rows with Id zero or below; ValidateEmployeePasswordAsync relies on it.
        /// </summary>
        public async Task<User?> GetEmployeeByUsernameAsync(string username)
        {
            return await _context.Users
                .AsNoTracking()
                .Include(u => u.Permission)
                .FirstOrDefaultAsync(u => u.Username == username);
        }

        public async Task<bool> HasEmployeesWithPasswordsAsync()
        {
            // Loads every employee with permissions and filters in memory. Returns true only when
            // at least one active employee has a non-blank password.
            var employees = await GetAllEmployeesAsync();
            return employees.Any(e => e.IsActive && !string.IsNullOrWhiteSpace(e.Password));
        }

        // =============================================
        // ==== Validation ====
        // =============================================

        /// <summary>
        /// التحقق من صحة كلمة مرور الأدمن
        /// </summary>
        public async Task<bool> ValidateAdminPasswordAsync(string password)
        {
            var settings = await GetSettingsAsync();

            // A missing or blank admin password never validates, even when the entered password is
            // blank too.
            if (settings == null || string.IsNullOrWhiteSpace(settings.AdminPassword))
            {
                return false;
            }

            // The stored value is never compared directly; PasswordHash.VerifyAsync decides
            // whether the entered password matches it.
            return await PasswordHash.VerifyAsync(password, settings.AdminPassword);
        }

        /// <summary>
        /// التحقق من صحة كلمة مرور موظف
        /// </summary>
        public async Task<User?> ValidateEmployeePasswordAsync(string username, string password)
        {
            var user = await GetEmployeeByUsernameAsync(username);

            // All three conditions fail with the same null result, so a caller cannot tell an
            // unknown user from an inactive one or one with no password. Employees from
            // AddEmployeeAsync start inactive with an empty password, so they cannot log in until
            // both are changed.
            if (user == null || !user.IsActive || string.IsNullOrWhiteSpace(user.Password))
            {
                return null;
            }

            // On success, the untracked user is returned with its permission row already loaded.
            return await PasswordHash.VerifyAsync(password, user.Password) ? user : null;
        }

        /// <summary>
        /// حفظ كلمة مرور موظف مشفّرة؛ false إن لم يوجد.
        /// </summary>
        public async Task<bool> SaveEmployeePasswordAsync(int userId, string password)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return false;
            user.Password = string.IsNullOrEmpty(password) ? string.Empty : PasswordHash.Hash(password);
            user.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
            AuditService.Log("UserPasswordChange", "User", user.Id, user.Username, null);
            return true;
        }

        /// <summary>
        /// حفظ صلاحيات موظف: يُحدَّث صفّه أو يُنشأ إن لم يكن له صف.
        /// </summary>
        public async Task<bool> SaveEmployeePermissionsAsync(int userId, UserPermission permissions)
        {
            if (permissions == null || !await _context.Users.AnyAsync(u => u.Id == userId)) return false;
            var now = DateTime.Now;
            var row = await _context.UserPermissions.FirstOrDefaultAsync(p => p.UserId == userId);
            if (row == null)
            {
                permissions.UserId = userId;
                permissions.CreatedAt = now;
                permissions.UpdatedAt = now;
                _context.UserPermissions.Add(permissions);
            }
            else
            {
                // Every column is copied from the edited row except the key and the creation time.
                var createdAt = row.CreatedAt;
                permissions.UserId = userId;
                _context.Entry(row).CurrentValues.SetValues(permissions);
                row.CreatedAt = createdAt;
                row.UpdatedAt = now;
            }
            await _context.SaveChangesAsync();
            AuditService.Log("UserPermissionsChange", "User", userId, null, null);
            return true;
        }

        /// <summary>
        /// تفعيل موظف أو إيقافه؛ false إن لم يوجد.
        /// </summary>
        public async Task<bool> SetEmployeeActiveStatusAsync(int userId, bool isActive)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return false;
            user.IsActive = isActive;
            user.UpdatedAt = DateTime.Now;
            await _context.SaveChangesAsync();
            AuditService.Log(isActive ? "UserActivate" : "UserDeactivate", "User", user.Id, user.Username, null);
            return true;
        }

        // =============================================
        // ==== Add New Employee ====
        // =============================================

        /// <summary>
        /// إضافة موظف جديد برقم متسلسل تلقائي مع صلاحيات افتراضية
        /// </summary>
        public async Task<User> AddEmployeeAsync()
        {
            // ILIKE غير مدعوم من SQLite EF Provider، نستخدم StartsWith + فلترة
            var employeeUsernames = await _context.Users
                .Where(u => u.Id > 0)
                .Select(u => u.Username)
                .ToListAsync();

            // Collects the numbers already used in names made of the fixed prefix followed by a
            // positive number.
            var usedNumbers = new HashSet<int>();
            foreach (var u in employeeUsernames)
            {
                // An ordinal comparison matches the prefix character by character, whatever the
                // current culture.
                if (!string.IsNullOrEmpty(u) && u.StartsWith("موظف ", StringComparison.Ordinal))
                {
                    // Skips the five prefix characters (four letters and a space) and trims the
                    // rest, so a name with an extra space before its digits still yields its
                    // number.
                    var numPart = u.AsSpan(5).Trim();
                    // Suffixes that are not numbers, and numbers of zero or below, are ignored and
                    // do not reserve a number.
                    if (int.TryParse(numPart, out var n) && n > 0)
                        usedNumbers.Add(n);
                }
            }

            // أول رقم متسلسل متاح — يملأ الفراغات القديمة
            var nextNumber = 1;
            // Takes the smallest free positive number and so fills gaps. With used numbers {1, 2,
            // 4} the loop stops at 3; with no employees it stays at 1.
            while (usedNumbers.Contains(nextNumber))
                nextNumber++;

            var ensureUnique = $"موظف {nextNumber}";
            // Checks the exact name against all users, including rows with Id zero or below that
            // the first query skipped, and moves up one number at a time until the name is free.
            // Example: used {1} gives 2, but if a row with Id 0 already has the prefix plus 2, the
            // name becomes the prefix plus 3.
            while (await _context.Users.AnyAsync(u => u.Username == ensureUnique))
            {
                nextNumber++;
                ensureUnique = $"موظف {nextNumber}";
            }

            var now = DateTime.Now;

            var employee = new User
            {
                Username = ensureUnique,
                Password = string.Empty,
                Role = "Employee",
                IsActive = false, // الموظف الجديد غير مُفعّل افتراضياً
                CreatedAt = now,
                UpdatedAt = now
            };

            // Saved before the permission row so that EF Core fills employee.Id, which the
            // permission's UserId needs.
            _context.Users.Add(employee);
            await _context.SaveChangesAsync();
            // The audit entry is written right after the user insert, before the permission row
            // exists.
            AuditService.Log("UserCreate", "User", employee.Id, employee.Username, null);

            // صلاحيات افتراضية
            var permission = new UserPermission
            {
                UserId = employee.Id,
                CanAccessSales = true,
                CanAccessReturns = true,
                CanAccessInvoices = true,
                CanAccessInventory = false,
                CanAccessPurchases = false,
                CanAccessCustomers = false,
                CanAccessExpenses = false,
                CanAccessTreasury = false,
                CanAccessStatistics = false,
                CanAccessSettings = false,
                CanEditSalePrice = false,
                CanViewStock = true,
                CanEditReturnPrice = false,
                CanViewReturnStock = false,
                CreatedAt = now,
                UpdatedAt = now
            };

            // This is a separate, second save; the user row from the first save is already stored
            // by this point.
            _context.UserPermissions.Add(permission);
            await _context.SaveChangesAsync();

            // إعادة تحميل الموظف مع الصلاحيات
            return await _context.Users
                .AsNoTracking()
                .Include(u => u.Permission)
                .FirstOrDefaultAsync(u => u.Id == employee.Id);
        }

        /// <summary>
        /// إنشاء موظفين افتراضيين إذا لم يوجدوا
        /// </summary>
        public async Task EnsureDefaultEmployeesExistAsync()
        {
            // Counts only rows with Id above zero, the same filter the employee list uses.
            var employeeCount = await _context.Users.CountAsync(u => u.Id > 0);
            // Returns when two or more employees exist, whatever their names. With a single
            // employee named with the prefix plus 5, the count is 1, so both default names are
            // checked and created, leaving three employees.
            if (employeeCount >= 2) return;

            var now = DateTime.Now;

            // موظف 1
            var employee1 = await _context.Users.FirstOrDefaultAsync(u => u.Username == "موظف 1");
            // Each default name is looked up exactly and created only when missing, so an existing
            // account with that name keeps its settings and permissions.
            if (employee1 == null)
            {
                employee1 = new User
                {
                    Username = "موظف 1",
                    Password = string.Empty,
                    Role = "Employee",
                    IsActive = false,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                _context.Users.Add(employee1);
                await _context.SaveChangesAsync();

                // Same save order as AddEmployeeAsync: the user was saved first, so its generated
                // Id is available here.
                var permission1 = new UserPermission
                {
                    UserId = employee1.Id,
                    CanAccessSales = true,
                    CanAccessReturns = true,
                    CanAccessInvoices = true,
                    CanAccessInventory = false,
                    CanAccessPurchases = false,
                    CanAccessCustomers = false,
                    CanAccessExpenses = false,
                    CanAccessStatistics = false,
                    CanAccessSettings = false,
                    CanEditSalePrice = false,
                    CanViewStock = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                _context.UserPermissions.Add(permission1);
                await _context.SaveChangesAsync();
            }

            // موظف 2
            var employee2 = await _context.Users.FirstOrDefaultAsync(u => u.Username == "موظف 2");
            // This block runs independently of the first, so when only one default name is
            // missing, only that one is created.
            if (employee2 == null)
            {
                employee2 = new User
                {
                    Username = "موظف 2",
                    Password = string.Empty,
                    Role = "Employee",
                    IsActive = false,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                _context.Users.Add(employee2);
                await _context.SaveChangesAsync();

                var permission2 = new UserPermission
                {
                    UserId = employee2.Id,
                    CanAccessSales = true,
                    CanAccessReturns = true,
                    CanAccessInvoices = true,
                    CanAccessInventory = false,
                    CanAccessPurchases = false,
                    CanAccessCustomers = false,
                    CanAccessExpenses = false,
                    CanAccessStatistics = false,
                    CanAccessSettings = false,
                    CanEditSalePrice = false,
                    CanViewStock = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                _context.UserPermissions.Add(permission2);
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>فحص أي ارتباط مالي للموظف قبل الحذف — يُرجَع (يُسمح بالحذف، السبب).</summary>
        public async Task<(bool CanDelete, string Reason)> CanDeleteEmployeeAsync(int userId)
        {
            // Ids of zero or below are rejected before any query, in line with the Id filter used
            // for employees elsewhere.
            if (userId <= 0)
                return (false, "مُعَرِّف مُوَظَّف غَير صالِح");

            // Each check is its own query, and the first match returns its reason, so the message
            // names only the first kind of record found in this order.
            if (await _context.Sales.AnyAsync(s => s.UserId == userId))
                return (false, "لَدى المُوَظَّف فَواتير مَبيعات مَحفوظة");

            if (await _context.Purchases.AnyAsync(p => p.UserId == userId))
                return (false, "لَدى المُوَظَّف فَواتير مُشتَريات مَحفوظة");

            if (await _context.Returns.AnyAsync(r => r.UserId == userId))
                return (false, "لَدى المُوَظَّف فَواتير مُرتَجَعات مَحفوظة");

            if (await _context.PurchaseReturns.AnyAsync(pr => pr.UserId == userId))
                return (false, "لَدى المُوَظَّف فَواتير مُرتَجَع شِراء مَحفوظة");

            if (await _context.Expenses.AnyAsync(e => e.UserId == userId))
                return (false, "لَدى المُوَظَّف مَصاريف مَحفوظة");

            if (await _context.CashRegisterSessions.AnyAsync(c => c.UserId == userId))
                return (false, "لَدى المُوَظَّف وَردَيات خَزينة مَحفوظة");

            if (await _context.DrawerAdjustments.AnyAsync(a => a.UserId == userId))
                return (false, "لَدى المُوَظَّف تَغييرات مَحفوظة في سِجِلّ الدُّرج");

            if (await _context.CustomerTransactions.AnyAsync(ct => ct.UserId == userId))
                return (false, "لَدى المُوَظَّف حَرَكات زَبائن مَحفوظة");

            if (await _context.SupplierTransactions.AnyAsync(st => st.UserId == userId))
                return (false, "لَدى المُوَظَّف حَرَكات مُورِّدين مَحفوظة");

            if (await _context.StockTransfers.AnyAsync(t => t.UserId == userId))
                return (false, "لَدى المُوَظَّف نَقل بَضائِع مَحفوظ");

            // A card counts when the employee either sold it or reserved it.
            if (await _context.Cards.AnyAsync(c => c.SoldByUserId == userId || c.ReservedByUserId == userId))
                return (false, "لَدى المُوَظَّف عَمَليات كُروت مَحفوظة");

            if (await _context.CardBatches.AnyAsync(cb => cb.ImportedByUserId == userId))
                return (false, "لَدى المُوَظَّف دَفعات كُروت مُستَورَدة");

            // No user lookup happens here, so an id with no user row and no records also returns
            // true; DeleteEmployeeAsync checks existence afterwards.
            return (true, string.Empty);
        }

        /// <summary>حذف موظف بأمان - محجوب إذا وُجد أي سجل مالي مرتبط به</summary>
        public async Task<(bool Success, string Message)> DeleteEmployeeAsync(int userId)
        {
            if (userId <= 0)
                return (false, "مُعَرِّف مُوَظَّف غَير صالِح");

            // The first blocking reason is passed back unchanged as the failure message.
            var (canDelete, reason) = await CanDeleteEmployeeAsync(userId);
            if (!canDelete)
                return (false, reason);

            // Existence is checked only after the record checks pass, so a missing user gets the
            // not-found message only when no records refer to the id.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return (false, "المُوَظَّف غَير مَوجود");

            try
            {
                // Any DbUpdateException from this save becomes a failure result instead of
                // propagating to the caller.
                _context.Users.Remove(user);
                await _context.SaveChangesAsync();
                // The audit entry is written only after the delete is saved, using the username
                // read before removal.
                AuditService.Log("UserDelete", "User", userId, user.Username, null);
                return (true, string.Empty);
            }
            catch (DbUpdateException)
            {
                // FK violation race: تم إضافة حركة بين التحقق والحذف
                return (false, "تَعَذَّر الحَذف — قَد يَكون المُوَظَّف قام بِعَمَلية جَديدة لَحظياً");
            }
        }
    }
}
