/*
 * A mobile-app account with its permission row, and whether it is stopped because it still has the
 * seed password.
 */
namespace pos_app.Models
{
    public class MobileUserWithPermissions
    {
        public MobileUser User { get; set; } = null!;
        public MobileUserPermission Permissions { get; set; } = null!;
        public bool StoppedForSafety { get; set; }
    }
}
