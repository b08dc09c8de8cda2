/*
 * Loads the remote-support card's markup; the constructor only calls InitializeComponent, so each
 * panel keeps the visibility set in its XAML.
 */
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using QRCoder;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Diagnostics
{
    public partial class RemoteSupportCard : System.Windows.Controls.UserControl
    {
        public RemoteSupportCard()
        {
            InitializeComponent();
        }
    }
}
