/*
 * Holds no state or behaviour beyond BaseViewModel; the settings screen sets a fresh one as its
 * DataContext.
 */
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings
{
    /// <summary>
    /// واجهة الإعدادات العامة - Settings Screen ViewModel
    /// </summary>
    public class SettingsScreenViewModel : BaseViewModel
    {
        public SettingsScreenViewModel()
        {
        }
    }
}
