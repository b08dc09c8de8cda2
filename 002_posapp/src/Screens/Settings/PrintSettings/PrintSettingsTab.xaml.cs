/*
 * Backs the print settings tab, which picks the receipt, A4 and label printers from the installed
 * printers and chooses 80 or 58 mm receipt paper. The constructor fills the printer list and loads
 * the saved settings while _isLoading is still true, then clears the flag. From then on every real
 * change through a setter or command writes the whole print section through SettingsService.
 * Loading writes backing fields directly and then raises change notifications, so it never
 * triggers a save.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Screens.Settings.PrintSettings
{
    public partial class PrintSettingsTab : UserControl
    {
        public PrintSettingsTab()
        {
            InitializeComponent();
            DataContext = new PrintSettingsTabViewModel();
        }
    }

    public class PrintSettingsTabViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts true so the constructor's loading never saves; the constructor clears it at the
        /// end.
        /// </summary>
        private bool _isLoading = true;
        private string _thermalPrinter = "";
        private string _a4Printer = "";
        private string _labelPrinter = "";

        public ObservableCollection<string> AvailablePrinters { get; } = new();

        public System.Windows.Input.ICommand RefreshPrintersCommand { get; }
        public System.Windows.Input.ICommand ClearThermalCommand { get; }
        public System.Windows.Input.ICommand ClearA4Command { get; }
        public System.Windows.Input.ICommand ClearLabelCommand { get; }

        /// <summary>
        /// The setter matches these entries against Paper58Text, so the second entry must stay
        /// equal to that constant for 58 mm to be selectable.
        /// </summary>
        public string[] ThermalPaperChoices { get; } = ["80 مم (الورق العريض)", "58 مم (الورق الصغير)"];
        public const string Paper80Text = "80 مم (الورق العريض)";
        public const string Paper58Text = "58 مم (الورق الصغير)";

        private int _thermalPaperMm = 80;
        public string ThermalPaperChoice
        {
            get => _thermalPaperMm == 58 ? Paper58Text : Paper80Text;
            set
            {
                // Only the exact Paper58Text gives 58, and any other string gives 80; for example,
                // choosing Paper58Text sets 58 and null sets 80.
                int v = value == Paper58Text ? 58 : 80;
                if (v == _thermalPaperMm) return;
                _thermalPaperMm = v;
                OnPropertyChanged(nameof(ThermalPaperChoice));
                // The radio-style IsPaper80 and IsPaper58 flags depend on the same field and need
                // their own notifications.
                NotifyPaper();
                if (!_isLoading) AutoSave();
            }
        }
        public System.Windows.Input.ICommand SetPaperCommand { get; }
        public bool IsPaper80 => _thermalPaperMm != 58;
        public bool IsPaper58 => _thermalPaperMm == 58;
        private void NotifyPaper() { OnPropertyChanged(nameof(IsPaper80)); OnPropertyChanged(nameof(IsPaper58)); }

        public string ThermalPrinter
        {
            get => _thermalPrinter;
            set { if (SetProperty(ref _thermalPrinter, value)) { if (!_isLoading) AutoSave(); } }
        }

        public string A4Printer
        {
            get => _a4Printer;
            set { if (SetProperty(ref _a4Printer, value)) { if (!_isLoading) AutoSave(); } }
        }

        public string LabelPrinter
        {
            get => _labelPrinter;
            set { if (SetProperty(ref _labelPrinter, value)) { if (!_isLoading) AutoSave(); } }
        }

        public PrintSettingsTabViewModel()
        {
            RefreshPrintersCommand = new RelayCommand(_ => LoadPrinters());
            ClearThermalCommand = new RelayCommand(_ => ThermalPrinter = "");
            ClearA4Command = new RelayCommand(_ => A4Printer = "");
            ClearLabelCommand = new RelayCommand(_ => LabelPrinter = "");
            // The parameter "58" picks 58 mm, and anything else picks 80 mm.
            SetPaperCommand = new RelayCommand(p => ThermalPaperChoice = p as string == "58" ? Paper58Text : Paper80Text);

            LoadPrinters();
            LoadSettings();
            _isLoading = false;
        }

        private void LoadPrinters()
        {
            // The current selections are kept so that rebuilding the list leaves the chosen
            // printers in place.
            var previous = (_thermalPrinter, _a4Printer, _labelPrinter);
            AvailablePrinters.Clear();
            // The empty entry stands for no printer, which is the value the clear commands set.
            AvailablePrinters.Add("");
            foreach (var name in PrintDoor.PrinterNames(2000))
                AvailablePrinters.Add(name);

            // The fields are restored directly, not through the setters, so refreshing never
            // saves; the notifications then let the bound views re-read them.
            _thermalPrinter = previous._thermalPrinter;
            _a4Printer = previous._a4Printer;
            _labelPrinter = previous._labelPrinter;
            OnPropertyChanged(nameof(ThermalPrinter));
            OnPropertyChanged(nameof(A4Printer));
            OnPropertyChanged(nameof(LabelPrinter));
        }

        private void LoadSettings()
        {
            var p = SettingsService.Load().Print;
            // A null or empty thermal printer falls back to DefaultPrinter, and null values become
            // empty strings.
            _thermalPrinter = string.IsNullOrEmpty(p.ThermalPrinter) ? (p.DefaultPrinter ?? "") : p.ThermalPrinter;
            _a4Printer = p.A4Printer ?? "";
            _labelPrinter = p.LabelPrinter ?? "";
            _thermalPaperMm = ThermalPaper.Normalize(p.ThermalPaperMm);
            OnPropertyChanged(nameof(ThermalPrinter));
            OnPropertyChanged(nameof(A4Printer));
            OnPropertyChanged(nameof(LabelPrinter));
            OnPropertyChanged(nameof(ThermalPaperChoice));
            NotifyPaper();
        }

        /// <summary>
        /// Every change writes all four values, not just the one that changed. There is no catch
        /// here, so a failure in UpdateSetting reaches the setter that called this.
        /// </summary>
        private void AutoSave()
        {
            SettingsService.UpdateSetting(settings =>
            {
                settings.Print.ThermalPrinter = ThermalPrinter ?? "";
                settings.Print.A4Printer = A4Printer ?? "";
                settings.Print.LabelPrinter = LabelPrinter ?? "";
                settings.Print.ThermalPaperMm = _thermalPaperMm;
                // DefaultPrinter is always kept equal to the thermal printer.
                settings.Print.DefaultPrinter = ThermalPrinter ?? "";
            });
        }
    }
}
