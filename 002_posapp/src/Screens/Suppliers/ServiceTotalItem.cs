/*
 * Pairs a display name with a decimal total, both plain settable properties.
 */
namespace pos_app.Screens.Suppliers
{
    public class ServiceTotalItem
    {
        public string Name { get; set; } = string.Empty;
        public decimal Total { get; set; }
    }
}
