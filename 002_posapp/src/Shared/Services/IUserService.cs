/*
 * Contract for the admin password, the login switch and staff accounts: listing, lookup,
 * passwords, permissions, active status, adding and removing. Employee validation returns the
 * matched User or null, so sign-in gets the account in one call.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public interface IUserService
    {
        Task<CompanySettings> GetSettingsAsync();
        Task<bool> SaveAdminPasswordAsync(string adminPassword);
        Task<bool> GetLoginEnabledAsync();
        Task SaveLoginEnabledAsync(bool isEnabled);
        Task<List<User>> GetAllEmployeesAsync();
        Task<User?> GetEmployeeByIdAsync(int userId);
        Task<User?> GetEmployeeByUsernameAsync(string username);
        Task<bool> SaveEmployeePasswordAsync(int userId, string password);
        Task<bool> SaveEmployeePermissionsAsync(int userId, UserPermission permissions);
        Task<bool> SetEmployeeActiveStatusAsync(int userId, bool isActive);
        Task<bool> ValidateAdminPasswordAsync(string password);
        /// <summary>
        /// Null means no match. ValidateAdminPasswordAsync, by contrast, returns only a bool.
        /// </summary>
        Task<User?> ValidateEmployeePasswordAsync(string username, string password);
        Task<bool> HasAdminPasswordAsync();
        Task<bool> HasEmployeesWithPasswordsAsync();
        Task EnsureDefaultEmployeesExistAsync();
        /// <summary>
        /// Takes no arguments, so the service fills in the new employee's fields and returns the
        /// created User.
        /// </summary>
        Task<User> AddEmployeeAsync();
        /// <summary>
        /// Ask this before DeleteEmployeeAsync; when Allowed is false, Message carries the reason
        /// to show.
        /// </summary>
        Task<(bool CanDelete, string Reason)> CanDeleteEmployeeAsync(int userId);
        /// <summary>
        /// Deletes the employee, or — when the employee has history — retires them.
        /// Returns true when deleted, false when retired instead.
        /// </summary>
        Task<(bool Success, string Message)> DeleteEmployeeAsync(int userId);
    }
}
