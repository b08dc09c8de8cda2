/*
 * Adds a private three-valued enum, Ok, Changed or Gone, to the partial InventoryAuditService
 * class.
 */

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        private enum RewriteOutcome
        {
            Ok = 0,
            Changed = 1,
            Gone = 2,
        }
    }
}
