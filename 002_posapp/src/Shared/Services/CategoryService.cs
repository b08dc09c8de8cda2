/*
 * Manages categories through an EF Core context backed by either SQL Server or SQLite.
 * Construction first creates the Categories table with raw SQL if it is missing, so later queries
 * can assume it exists. Reads are untracked, while writes go through the shared context. A rename
 * pushes the new name onto linked products, a delete removes linked products together with the
 * category in one transaction, and a reorder rewrites every SortOrder with bulk updates. Write
 * methods report a (Success, Message) pair instead of throwing, and they log to AuditService only
 * after a successful save.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public class CategoryService : ICategoryService
    {
        private readonly AppDbContext _context;

        public CategoryService(AppDbContext context)
        {
            _context = context;
            // Runs on every construction, so each new instance issues a catalog query before it is
            // used; any failure in that query is swallowed.
            EnsureCategoriesTableExists();
        }

        private void EnsureCategoriesTableExists()
        {
            try
            {
                var connectionString = _context.Database.GetConnectionString();
                // Guesses the provider from the connection string. "Server=.;Database=pos" is
                // treated as SQL Server, "Data Source=pos.db" as SQLite, and "Data
                // Source=localhost" as SQL Server because it does not end in .db. A null string
                // fails both tests and falls to the SQLite branch.
                bool isSqlServer = connectionString?.Contains("Server=", StringComparison.OrdinalIgnoreCase) == true ||
                                  (connectionString?.Contains("Data Source=", StringComparison.OrdinalIgnoreCase) == true &&
                                   !connectionString.EndsWith(".db", StringComparison.OrdinalIgnoreCase));

                var connection = _context.Database.GetDbConnection();
                // The connection is opened here if needed and is not closed afterwards, so it
                // stays open for the context's later work.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                // فحص وجود الجدول
                using var checkCommand = connection.CreateCommand();
                if (isSqlServer)
                {
                    // Counts user tables named Categories in the SQL Server catalog.
                    checkCommand.CommandText = "SELECT COUNT(*) FROM sysobjects WHERE name='Categories' AND xtype='U'";
                }
                else
                {
                    // Counts tables named Categories in the SQLite schema table.
                    checkCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Categories'";
                }
                // The scalar result is a row count, so any value above zero means the table
                // already exists.
                var tableExists = Convert.ToInt32(checkCommand.ExecuteScalar()) > 0;

                if (!tableExists)
                {
                    // إنشاء الجدول
                    using var createCommand = connection.CreateCommand();
                    if (isSqlServer)
                    {
                        // SQL Server schema, with an identity key and timestamps that default to
                        // server time.
                        createCommand.CommandText = @"
                            CREATE TABLE Categories (
                                Id INT IDENTITY(1,1) PRIMARY KEY,
                                Name NVARCHAR(100) NOT NULL,
                                SortOrder INT NOT NULL DEFAULT 0,
                                CreatedAt DATETIME2 NOT NULL DEFAULT GETDATE(),
                                UpdatedAt DATETIME2 NOT NULL DEFAULT GETDATE()
                            )";
                    }
                    else
                    {
                        // SQLite schema. Timestamps are stored as text and default to local time,
                        // matching the DateTime.Now values the service writes.
                        createCommand.CommandText = @"
                            CREATE TABLE Categories (
                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                Name TEXT NOT NULL,
                                SortOrder INTEGER NOT NULL DEFAULT 0,
                                CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                            )";
                    }
                    createCommand.ExecuteNonQuery();
                }
            }
            catch
            {
                // تجاهل الأخطاء (الجدول قد يكون موجوداً)
            }
        }

        /// <summary>
        /// Sorts by SortOrder first and then by Name, so categories that share a SortOrder (for
        /// example several left at 0) appear alphabetically.
        /// </summary>
        public async Task<List<Category>> GetAllCategoriesAsync()
        {
            return await _context.Categories
                .AsNoTracking()
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();
        }

        public async Task<Category?> GetCategoryByIdAsync(int id)
        {
            return await _context.Categories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == id);
        }

        public async Task<(bool Success, string Message)> AddCategoryAsync(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                    return (false, "اسم التصنيف مطلوب");

                // The trimmed name is the one checked for duplicates and the one stored, so "
                // Drinks " and "Drinks" count as the same name.
                name = name.Trim();

                // التحقق من عدم وجود تصنيف بنفس الاسم
                if (await CategoryExistsAsync(name))
                    return (false, "يوجد تصنيف بنفس الاسم");

                // Casting to int? makes an empty table yield null, which becomes 0, so the first
                // category gets SortOrder 1. If the current maximum is 4, the new category gets 5.
                var maxSortOrder = await _context.Categories.AsNoTracking().MaxAsync(c => (int?)c.SortOrder) ?? 0;

                var now = DateTime.Now;
                var category = new Category
                {
                    Name = name,
                    SortOrder = maxSortOrder + 1,
                    CreatedAt = now,
                    UpdatedAt = now
                };

                _context.Categories.Add(category);
                await _context.SaveChangesAsync();

                // category.Id holds the database-generated key only after SaveChangesAsync has
                // completed.
                AuditService.Log("CategoryCreate", "Product", category.Id, name, new { name });
                return (true, "تم إضافة التصنيف بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"حدث خطأ أثناء إضافة التصنيف: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> UpdateCategoryAsync(int id, string newName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(newName))
                    return (false, "اسم التصنيف مطلوب");

                newName = newName.Trim();

                // FindAsync returns a tracked entity, so the property changes below are written by
                // the next SaveChangesAsync.
                var category = await _context.Categories.FindAsync(id);
                if (category == null)
                    return (false, "التصنيف غير موجود");

                // التحقق من عدم وجود تصنيف آخر بنفس الاسم
                if (await _context.Categories.AsNoTracking().AnyAsync(c => c.Name == newName && c.Id != id))
                    return (false, "يوجد تصنيف آخر بنفس الاسم");

                var oldName = category.Name;
                category.Name = newName;
                category.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();

                // Products point at the category by its id, so they carry the new name at once.

                AuditService.Log("CategoryUpdate", "Product", id, newName,
                    new { oldName, newName });
                return (true, "تم تحديث التصنيف وجميع المنتجات المرتبطة به بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"حدث خطأ أثناء تحديث التصنيف: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> DeleteCategoryAsync(int id)
        {
            try
            {
                // Only products linked by CategoryId are deleted; products that carry the name
                // alone are left as they are.
                var category = await _context.Categories.FindAsync(id);
                if (category == null)
                    return (false, "التصنيف غير موجود");

                var deletedName = category.Name;

                // جلب جميع المنتجات المرتبطة بهذه الفئة
                var products = await _context.Products
                    .Where(p => p.CategoryId == id)
                    .ToListAsync();

                // حذف جميع المنتجات المرتبطة بالفئة (لن يتم الحذف إلا إذا نجحت العملية)
                foreach (var product in products)
                {
                    // Remove only marks entities for deletion; nothing reaches the database until
                    // SaveChangesAsync runs inside the transaction.
                    _context.Products.Remove(product);
                }
                // حذف الفئة نفسها
                _context.Categories.Remove(category);

                // Wrap the cascade delete in an explicit transaction so that
                // if SaveChangesAsync fails, the changes are automatically rolled back
                try
                {
                    using var transaction = await _context.Database.BeginTransactionAsync();
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                catch
                {
                    // The removals (and the variants they cascade to) must not stay staged for a
                    // later save on this context.
                    _context.ChangeTracker.Clear();
                    throw;
                }

                AuditService.Log("CategoryDelete", "Product", id, deletedName,
                    new { deletedName, productCount = products.Count });

                // The count reported is the number of linked products loaded above, for example "5
                // products deleted along with the category".
                var message = products.Count > 0
                    ? $"تم حذف التصنيف و{products.Count} منتج مرتبط به بنجاح"
                    : "تم حذف التصنيف بنجاح";
                return (true, message);
            }
            catch (Exception ex)
            {
                return (false, $"حدث خطأ أثناء حذف التصنيف: {ex.Message}");
            }
        }

        public async Task<bool> CategoryExistsAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Null or blank names return false without querying; otherwise the trimmed name is
            // matched by equality as the database compares it.
            return await _context.Categories.AsNoTracking().AnyAsync(c => c.Name == name.Trim());
        }

        public async Task<int> GetProductsCountAsync(int categoryId)
        {
            // Counts only active products linked by CategoryId; inactive products and products
            // that carry the name alone are not counted.
            return await _context.Products
                .AsNoTracking()
                .CountAsync(p => p.CategoryId == categoryId && p.IsActive);
        }

        public async Task<(bool Success, string Message)> SaveCategoryOrderAsync(IReadOnlyList<int> orderedCategoryIds)
        {
            try
            {
                // لا تغيير ترتيب على بيانات غير متسقة: لازم العدد يطابق كل الأقسام والأرقام متمايزة.
                var allIds = await _context.Categories.AsNoTracking().Select(c => c.Id).ToListAsync();
                // The list must be a permutation of every existing category id. With categories
                // {1,2,3}, [3,1,2] passes, [1,2] fails the count check, [1,1,2] fails the distinct
                // check, [1,2,4] fails the containment check, and null fails outright.
                if (orderedCategoryIds == null || orderedCategoryIds.Count != allIds.Count
                    || orderedCategoryIds.Distinct().Count() != allIds.Count
                    || !orderedCategoryIds.All(allIds.Contains))
                {
                    return (false, "ترتيب الأقسام غير صالح.");
                }

                // فهرس يبدأ من 1 — وحتى القسم الذي بقي SortOrder == 0 من زمن الإضافة
                // يظهر بين الموضع الصحيح بعد الحفظ (الترتيب بالعرض تصاعدي).
                var stamp = DateTime.Now;
                using var transaction = await _context.Database.BeginTransactionAsync();
                for (int i = 0; i < orderedCategoryIds.Count; i++)
                {
                    var id = orderedCategoryIds[i];
                    // Position i becomes SortOrder i+1, so [3,1,2] gives category 3 order 1,
                    // category 1 order 2 and category 2 order 3. Every row gets the same
                    // timestamp.
                    var order = i + 1;
                    // ExecuteUpdateAsync sends one UPDATE per id straight to the database and
                    // bypasses the change tracker.
                    await _context.Categories
                        .Where(c => c.Id == id)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(c => c.SortOrder, order)
                            .SetProperty(c => c.UpdatedAt, stamp));
                }
                await transaction.CommitAsync();

                // Because the bulk updates skipped the tracker, any Category already tracked still
                // holds its old SortOrder. Detaching these entries makes later lookups on this
                // context reload fresh rows instead of returning stale ones.
                var tracked = _context.ChangeTracker.Entries<Category>().ToList();
                foreach (var entry in tracked) entry.State = EntityState.Detached;

                // There is no single entity id for a reorder, so null is logged along with the
                // number of categories reordered.
                AuditService.Log("CategoryReorder", "Product", null, "ترتيب الأقسام",
                    new { count = orderedCategoryIds.Count });
                return (true, "تم حفظ ترتيب الأقسام");
            }
            catch (Exception ex)
            {
                return (false, $"حدث خطأ أثناء حفظ ترتيب الأقسام: {ex.Message}");
            }
        }
    }
}
