/*
 * A desktop user account in Users, with its role ("Admin"/"Employee"), permissions and own
 * settings.
 */
namespace pos_app.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// The employees tab treats an empty Password as unable to log in: such a user loads there
        /// as inactive whatever IsActive holds.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Role starts as "Employee" and IsActive as true, so a new instance is an active employee
        /// unless set otherwise.
        /// </summary>
        public string Role { get; set; } = "Employee";
        public bool IsActive { get; set; } = true;
        public decimal DefaultDrawerFloat { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? DisplayName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public bool UseCustomSettings { get; set; }
        public virtual UserPermission? Permission { get; set; }
        public virtual EmployeeSettings? Settings { get; set; }
    }
}
