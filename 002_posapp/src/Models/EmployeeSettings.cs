/*
 * The settings JSON of one user (UserId) or the shared employee settings (UserId null) in
 * EmployeeSettings.
 */
namespace pos_app.Models
{
    public class EmployeeSettings
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string SettingsJson { get; set; } = "{}";
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public virtual User? User { get; set; }
    }
}
