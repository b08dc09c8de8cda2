/*
 * Converts a typed drawer opening amount to its stored form and resolves a stored amount into the
 * one that applies.
 */
namespace pos_app.Shared.Services;

/// <summary>رصيد الدرج الافتتاحي: صفر يُدخله المستخدم يُخزَّن كـ -1 (صفر صريح)،
/// والقيمة المخزّنة 0 تعني استخدام افتراضي المحل.</summary>
public static class DrawerFloatRule
{
    public const decimal ExplicitZero = -1m;

    public static decimal ToStore(decimal value) => value == 0m ? ExplicitZero : value;

    public static decimal Effective(decimal personal, decimal shopDefault)
    {
        if (personal > 0m) return personal;
        // Stored -1 yields 0, overriding shopDefault.
        if (personal < 0m) return 0m;
        return shopDefault;
    }
}
