/*
 * Declares add, update, delete, lookup, list, search and a name-uniqueness check for the services
 * that act as payment channels.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

public interface IServiceManagementService
{
    Task<(bool Success, string Message)> AddServiceAsync(Service service);
    Task<(bool Success, string Message)> UpdateServiceAsync(Service service);
    Task<(bool Success, string Message)> DeleteServiceAsync(int id);
    Task<Service?> GetByIdAsync(int id);
    Task<List<Service>> GetAllAsync();
    Task<List<Service>> SearchAsync(string query);
    /// <summary>
    /// excludeId leaves the record being edited out, so saving it under its current name is not
    /// reported as a clash.
    /// </summary>
    Task<bool> NameExistsAsync(string name, int? excludeId = null);
}
