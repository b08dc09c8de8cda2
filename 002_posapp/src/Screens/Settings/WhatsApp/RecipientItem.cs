/*
 * Holds the row-level view model behind the messaging-recipient settings, plus the code-behind of
 * the messaging controls. A RecipientItem reports each real field change to its parent view model,
 * and it hands its own removal to that parent. (The employee rows and the employees tab's
 * code-behind are in UserPermissions/UserPermissionsTab.xaml.cs.)
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Settings.WhatsApp
{
    /// <summary>
    /// Editable row for one recipient. It stores nothing itself, so every real change goes through
    /// _parent.OnRecipientChanged.
    /// </summary>
    public class RecipientItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Owner that receives change notices and removal requests. The constructor stores it
        /// without a null check, and every setter and the remove command dereference it.
        /// </summary>
        private readonly WhatsAppSettingsTabViewModel _parent;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private string _name = "";
        private string _phone = "";
        /// <summary>
        /// A new recipient starts subscribed to all three kinds of messages.
        /// </summary>
        private bool _receiveDailyReport = true;
        private bool _receiveOperations = true;
        private bool _receiveProductAlerts = true;

        public RecipientItem(WhatsAppSettingsTabViewModel parent)
        {
            _parent = parent;
            // The lambda ignores the command parameter and always passes this row to the parent
            // for removal.
            RemoveCommand = new pos_app.Shared.Base.RelayCommand(_ => _parent.RemoveRecipient(this));
        }

        /// <summary>
        /// Each setter acts only when the value differs, and assigning the same value does nothing.
        /// It raises PropertyChanged before notifying the parent, so the parent already sees the
        /// new value when OnRecipientChanged runs.
        /// </summary>
        public string Name { get => _name; set { if (_name!=value){_name=value;Notify();_parent.OnRecipientChanged();} } }
        public string Phone { get => _phone; set { if (_phone!=value){_phone=value;Notify();_parent.OnRecipientChanged();} } }
        public bool ReceiveDailyReport { get => _receiveDailyReport; set { if (_receiveDailyReport!=value){_receiveDailyReport=value;Notify();_parent.OnRecipientChanged();} } }
        public bool ReceiveOperations { get => _receiveOperations; set { if (_receiveOperations!=value){_receiveOperations=value;Notify();_parent.OnRecipientChanged();} } }
        public bool ReceiveProductAlerts { get => _receiveProductAlerts; set { if (_receiveProductAlerts!=value){_receiveProductAlerts=value;Notify();_parent.OnRecipientChanged();} } }
        
        public System.Windows.Input.ICommand RemoveCommand { get; }
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so the setters call Notify()
        /// without an argument.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}

namespace pos_app.Screens.Settings.WhatsApp.Components
{
    public partial class WhatsAppAdminsCard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The code-behind only loads the markup. The named elements come from the matching XAML.
        /// </summary>
        public WhatsAppAdminsCard()
        {
            InitializeComponent();
        }
    }

    public partial class WhatsAppAdvancedView : System.Windows.Controls.UserControl
    {
        public WhatsAppAdvancedView()
        {
            InitializeComponent();
        }
    }

    public partial class WhatsAppSimpleView : System.Windows.Controls.UserControl
    {
        public WhatsAppSimpleView()
        {
            InitializeComponent();
        }
    }
}
