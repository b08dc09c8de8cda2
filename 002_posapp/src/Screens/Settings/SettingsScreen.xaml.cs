/*
 * Builds the settings screen. The public constructor passes SettingsNav.Hidden, and the internal
 * one takes any list, hides those tabs on SettingsTabControl, then sets a fresh
 * SettingsScreenViewModel as DataContext.
 */
using pos_app.Screens.Settings.Components;
using pos_app.Shared.Base;
using System.Collections.Generic;
using System.Windows.Controls;

namespace pos_app.Screens.Settings
{
    public partial class SettingsScreen : UserControl
    {
        public SettingsScreen() : this(SettingsNav.Hidden) { }

        internal SettingsScreen(IReadOnlyCollection<string> hidden)
        {
            InitializeComponent();

            // Hides the sections this user may not open, before the
            // data context is set.
            SettingsNav.HideSections(SettingsTabControl, hidden);

            DataContext = new SettingsScreenViewModel();
        }
    }
}
