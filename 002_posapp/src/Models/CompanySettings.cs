/*
 * The single row of shop settings in CompanySettings: name, logo, login, binding and feature
 * switches.
 */
namespace pos_app.Models
{
    /// <summary>
    /// The shop's settings record: name, address, logo and phones, login switch, machine binding
    /// values, drawer float, price rounding, packaging defaults per screen and feature switches.
    /// </summary>
    public class CompanySettings
    {
        public int Id { get; set; }
        public string? CompanyName { get; set; }
        public string? Address { get; set; }
        public byte[] Logo { get; set; }
        public string? Phones { get; set; }
        public bool IsLoginEnabled { get; set; }
        public string? AdminPassword { get; set; }
        public string? MachineBindingHash { get; set; }
        public string? BindingSalt { get; set; }
        public decimal DefaultDrawerFloat { get; set; }
        /// <summary>
        /// A new settings object starts at a rounding value of 0.25, and a loaded row brings its
        /// own value.
        /// </summary>
        public decimal PriceRoundingValue { get; set; } = 0.25m;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool SalesUseLargestPackaging { get; set; }
        public bool ReturnsUseLargestPackaging { get; set; }
        public bool TransferUseLargestPackaging { get; set; }
        /// <summary>
        /// Purchases and purchase returns start on the largest packaging, while sales, returns and
        /// transfers start with it off.
        /// </summary>
        public bool PurchasesUseLargestPackaging { get; set; } = true;
        public bool PurchaseReturnsUseLargestPackaging { get; set; } = true;
        public bool OilChangeFeatureEnabled { get; set; }
        public string? CompanyNameEnglish { get; set; }
        public string? CloudDomain { get; set; }
        /// <summary>
        /// Both of these settings groups are kept in the row as raw JSON text.
        /// </summary>
        public string? WhatsAppSettingsJson { get; set; }
        public string? DPaySettingsJson { get; set; }
    }
}
