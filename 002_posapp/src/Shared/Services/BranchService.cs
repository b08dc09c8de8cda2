/*
 * Reads and changes store branches, with each call opening its own short-lived context from the
 * factory so no tracking state survives between calls. Reads return detached lists ordered by
 * name. Writes check for a duplicate name, stamp local times, save, then queue an audit entry.
 * Instead of throwing, they report a success flag with an Arabic message.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public class BranchService : IBranchService
    {
        private readonly IDbContextFactory<AppDbContext> _contextFactory;

        public BranchService(IDbContextFactory<AppDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Branch>> GetAllAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Branches.AsNoTracking().OrderBy(b => b.Name).ToListAsync();
        }

        public async Task<List<Branch>> GetActiveAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Branches.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Name).ToListAsync();
        }

        public async Task<bool> ShopUsesTransfersAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // فرع مُفعّل أو تحويل موجود = المحل يستعمل التحويلات.
            bool used = await context.Branches.AsNoTracking().AnyAsync(b => b.IsActive);
            // The transfers table is queried only when no active branch exists. A shop whose
            // branches are all inactive still counts as using transfers if any transfer row
            // exists.
            if (!used)
                used = await context.StockTransfers.AsNoTracking().AnyAsync();
            return used;
        }

        public async Task<Branch?> GetByIdAsync(int id)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == id);
        }

        public async Task<(bool Success, string Message)> AddAsync(Branch branch)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                // The name check runs in the database, so case and accent matching follow its
                // collation.
                if (await context.Branches.AnyAsync(b => b.Name == branch.Name))
                    return (false, "يوجد فرع بنفس الاسم");

                branch.CreatedAt = DateTime.Now;
                branch.UpdatedAt = DateTime.Now;
                await context.Branches.AddAsync(branch);
                await context.SaveChangesAsync();
                // The entry is logged after SaveChangesAsync so branch.Id holds the generated key.
                // The audit write is not awaited, so its outcome never changes the result returned
                // here.
                AuditService.Log("BranchCreate", "Branch", branch.Id, branch.Name);
                return (true, "تم إضافة الفرع بنجاح");
            }
            catch (Exception ex)
            {
                // Any failure, including errors raised by the save, becomes a false result
                // carrying the exception message.
                return (false, "خطأ: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message)> UpdateAsync(Branch branch)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                if (await context.Branches.AnyAsync(b => b.Name == branch.Name && b.Id != branch.Id))
                    return (false, "يوجد فرع آخر بنفس الاسم");

                branch.UpdatedAt = DateTime.Now;
                // Update attaches the detached branch and marks every property modified. All
                // fields the caller passes, CreatedAt included, therefore overwrite the stored
                // row.
                context.Branches.Update(branch);
                await context.SaveChangesAsync();
                AuditService.Log("BranchEdit", "Branch", branch.Id, branch.Name);
                return (true, "تم تحديث الفرع بنجاح");
            }
            catch (Exception ex)
            {
                return (false, "خطأ: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message)> DeleteAsync(int id)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                // A missing id yields a false result instead of an exception. The loaded entity
                // still holds Name after removal, which the audit entry uses.
                var branch = await context.Branches.FindAsync(id);
                if (branch == null)
                    return (false, "الفرع غير موجود");

                context.Branches.Remove(branch);
                await context.SaveChangesAsync();
                AuditService.Log("BranchDelete", "Branch", id, branch.Name);
                return (true, "تم حذف الفرع بنجاح");
            }
            catch (Exception ex)
            {
                return (false, "خطأ: " + ex.Message);
            }
        }
    }
}
