using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// واجهة خدمة فئات المنتجات
    /// </summary>
    public interface ICategoryService
    {
        /// <summary>
        /// جلب جميع الفئات
        /// </summary>
        Task<List<Category>> GetAllCategoriesAsync();
        
        /// <summary>
        /// جلب فئة بالمعرف
        /// </summary>
        Task<Category?> GetCategoryByIdAsync(int id);
        
        /// <summary>
        /// إضافة فئة جديدة
        /// </summary>
        Task<(bool Success, string Message)> AddCategoryAsync(string name);
        
        /// <summary>
        /// تحديث اسم فئة موجودة
        /// </summary>
        Task<(bool Success, string Message)> UpdateCategoryAsync(int id, string newName);
        
        /// <summary>
        /// حذف فئة
        /// </summary>
        Task<(bool Success, string Message)> DeleteCategoryAsync(int id);
        
        /// <summary>
        /// التحقق من وجود فئة بنفس الاسم
        /// </summary>
        Task<bool> CategoryExistsAsync(string name);
        
        /// <summary>
        /// عدد المنتجات في فئة
        /// </summary>
        Task<int> GetProductsCountAsync(int categoryId);

        /// <summary>
        /// يحفظ الترتيب المخصص للفئات بحسب التسلسل المعطى
        /// </summary>
        Task<(bool Success, string Message)> SaveCategoryOrderAsync(IReadOnlyList<int> orderedCategoryIds);
    }
}
