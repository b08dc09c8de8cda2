/*
 * Shop kinds with fixed numbers. Mixed is zero, so it is the enum's default value.
 */
namespace pos_app.Shared.Services
{
    /// <summary>What the shop sells: one price only, several prices, or both.</summary>
    public enum ShopKindChoice
    {
        Mixed     = 0,
        Retail    = 1,
        Wholesale = 2,
    }
}
