/*
 * Declares management of mobile app users: a readiness check, a list with permissions, add and
 * update with a permission value and an optional linked user id, activation or deactivation, and
 * permanent deletion.
 */
using pos_app.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public interface IMobileUserService
    {
        Task<bool> IsMobileReadyAsync();
        Task<List<MobileUserWithPermissions>> GetAllAsync();
        /// <summary>
        /// AddAsync returns the new user's id along with the outcome. UpdateAsync accepts a
        /// nullable displayName and a nullable newPassword.
        /// </summary>
        Task<(bool Success, string Message, int UserId)> AddAsync(
            string username, string password, string displayName,
            bool isAdmin, MobileUserPermission permissions, int? linkedUserId = null);
        Task<(bool Success, string Message)> UpdateAsync(
            int userId, string? displayName, bool isAdmin, string? newPassword,
            MobileUserPermission permissions, int? linkedUserId = null);
        Task<(bool Success, string Message)> SetActiveAsync(int userId, bool isActive);
        /// <summary>حذف مستخدم الموبايل نهائياً.</summary>
        Task<(bool Success, string Message)> DeleteAsync(int userId);
    }
}
