/*
 * Async contract for reading branches and changing them, where add, update and delete each return
 * a success flag paired with a message.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using pos_app.Configuration;
using pos_app.Models;
using pos_app.Shared.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public interface IBranchService
    {
        /// <summary>جميع الفروع</summary>
        Task<List<Branch>> GetAllAsync();

        /// <summary>الفروع المفعّلة فقط</summary>
        Task<List<Branch>> GetActiveAsync();

        /// <summary>هل يستخدم المحل التحويلات بين الفروع فعلياً؟</summary>
        Task<bool> ShopUsesTransfersAsync();
        /// <summary>
        /// The result is nullable, so callers must handle a missing branch.
        /// </summary>
        Task<Branch?> GetByIdAsync(int id);
        Task<(bool Success, string Message)> AddAsync(Branch branch);
        Task<(bool Success, string Message)> UpdateAsync(Branch branch);
        /// <summary>
        /// Delete takes only the id, not a Branch object.
        /// </summary>
        Task<(bool Success, string Message)> DeleteAsync(int id);
    }
}
