/*
 * Reads and edits the Services catalogue through one AppDbContext, with IsActive separating listed
 * services from removed ones. Reads use AsNoTracking, lists show only active rows with the newest
 * UpdatedAt first, and SearchAsync falls back to GetAllAsync for a blank query. The write methods
 * validate the name, change tracked entities, save, and return a (Success, Message) pair, turning
 * any exception into a failed pair with its message instead of throwing. Deleting only sets
 * IsActive to false, so the row and its Id stay in the table.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة تنفيذ العمليات الخاصة بإدارة الخدمات
    /// تتعامل مع قاعدة البيانات والعمليات IO
    /// </summary>
    public class ServiceManagementService : IServiceManagementService
    {
        private readonly AppDbContext _context;
        public ServiceManagementService(AppDbContext context)
        {
            _context = context;
        }
        /// <summary>
        /// جلب خدمة بواسطة Id
        /// </summary>
        public async Task<Service?> GetByIdAsync(int id)
        {
            // No IsActive filter here, so a removed service is still returned by its Id.
            return await _context.Services.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id);
        }
        /// <summary>
        /// جلب جميع الخدمات النشطة
        /// </summary>
        public async Task<List<Service>> GetAllAsync()
        {
            return await _context.Services
                .AsNoTracking()
                .Where(s => s.IsActive)
                .OrderByDescending(s => s.UpdatedAt)
                .ToListAsync();
        }
        /// <summary>
        /// البحث في الخدمات
        /// </summary>
        public async Task<List<Service>> SearchAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllAsync();
            // The query is trimmed and both sides are lowered, so "  Wash " matches a service
            // named "Car WASH".
            string normalizedQuery = query.Trim().ToLower();
            return await _context.Services
                .AsNoTracking()
                .Where(s => s.Name.ToLower().Contains(normalizedQuery) && s.IsActive)
                .OrderByDescending(s => s.UpdatedAt)
                .ToListAsync();
        }
        /// <summary>
        /// التحقق من وجود خدمة بنفس الاسم
        /// </summary>
        public async Task<bool> NameExistsAsync(string name, int? excludeId = null)
        {
            // Pass excludeId when renaming so the service's own row does not count as a clash;
            // inactive rows never count.
            if (excludeId.HasValue)
                return await _context.Services.AsNoTracking().AnyAsync(s => s.Name == name && s.Id != excludeId.Value && s.IsActive);
            return await _context.Services.AsNoTracking().AnyAsync(s => s.Name == name && s.IsActive);
        }
        /// <summary>
        /// إضافة خدمة جديدة
        /// </summary>
        public async Task<(bool Success, string Message)> AddServiceAsync(Service service)
        {
            try
            {
                var validation = ValidateService(service);
                if (!validation.IsValid)
                    return (false, validation.ErrorMessage);
                
                // Only active rows are compared, so a name freed by a soft delete can be used
                // again.
                bool existsName = await _context.Services.AsNoTracking()
                    .AnyAsync(s => s.Name == service.Name && s.IsActive);
                
                if (existsName)
                    return (false, "يوجد خدمة بنفس الاسم مسبقاً");
                
                // The caller's IsActive and dates are overwritten, so a new service always starts
                // active.
                service.IsActive = true;
                service.CreatedAt = DateTime.Now;
                service.UpdatedAt = DateTime.Now;
                _context.Services.Add(service);
                await _context.SaveChangesAsync();
                // Logged after SaveChangesAsync so the Id assigned on insert is the one recorded.
                AuditService.Log("ServiceCreate", "Service", service.Id, service.Name);
                
                return (true, "تم إضافة الخدمة بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }
        /// <summary>
        /// تحديث خدمة موجودة
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateServiceAsync(Service service)
        {
            try
            {
                var validation = ValidateService(service);
                if (!validation.IsValid)
                    return (false, validation.ErrorMessage);
                
                // FindAsync returns a tracked entity, so assigning to existing and calling
                // SaveChangesAsync is enough to write the change.
                var existing = await _context.Services.FindAsync(service.Id);
                if (existing == null)
                    return (false, "الخدمة غير موجودة");
                
                bool hasChanges = false;

                // Only Name is copied from the argument; any other field the caller changed is
                // ignored.
                if (existing.Name != service.Name)
                {
                    if (existing.IsActive && await NameExistsAsync(service.Name, existing.Id))
                        return (false, "يوجد خدمة بنفس الاسم مسبقاً");
                    existing.Name = service.Name;
                    hasChanges = true;
                }

                // When nothing changed, nothing is saved and UpdatedAt keeps its value, yet
                // success is still reported.
                if (hasChanges)
                {
                    existing.UpdatedAt = DateTime.Now;
                    await _context.SaveChangesAsync();
                }

                return (true, "تم تحديث الخدمة بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }
        /// <summary>
        /// حذف خدمة (soft delete)
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteServiceAsync(int id)
        {
            try
            {
                // Inactive rows are found too, so deleting the same service again succeeds and
                // only refreshes UpdatedAt.
                var service = await _context.Services.FindAsync(id);
                if (service == null)
                    return (false, "الخدمة غير موجودة");
                
                service.IsActive = false;
                service.UpdatedAt = DateTime.Now;
                
                await _context.SaveChangesAsync();
                AuditService.Log("ServiceDelete", "Service", service.Id, service.Name);
                
                return (true, "تم حذف الخدمة بنجاح");
            }
            catch (Exception ex)
            {
                return (false, $"خطأ: {ex.Message}");
            }
        }
        /// <summary>
        /// التحقق من صحة بيانات الخدمة
        /// </summary>
        private (bool IsValid, string ErrorMessage) ValidateService(Service service)
        {
            // Null, empty and whitespace-only names fail here, so the length check below always
            // has a string to measure. Example: a 100-character name passes and a 101-character
            // name fails.
            if (string.IsNullOrWhiteSpace(service.Name))
                return (false, "اسم الخدمة مطلوب");
            
            if (service.Name.Length > 100)
                return (false, "اسم الخدمة طويل جداً (الحد الأقصى 100 حرف)");
            
            return (true, string.Empty);
        }
    }
}
