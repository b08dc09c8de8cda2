/*
 * The phones view of one stocktake. StartAsync starts the phone host (PhoneStocktakeHost) for the
 * desktop's services, shows the address, QR link and typed code phones join with, and then reloads
 * the paired phones every few seconds so the desktop sees each phone's counts as they arrive. The
 * operator can pick another address, change the code, cut a phone off or make it the supervisor
 * (which hands the count over to the supervisor's phone and closes this view), and repair the
 * firewall rule. Stop only ends the refresh: the host keeps serving phones until the program exits.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Services.PhoneStocktake;
using QRCoder;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// Callers must call StartAsync after construction and Stop when the view closes; the
    /// constructor only wires commands.
    /// </summary>
    public class StocktakePhonesDialogViewModel : BaseViewModel
    {
        private readonly InventoryAudit _audit;
        private readonly Action _onPromote;
        /// <summary>
        /// The process-wide host, not a per-dialog server, so ChosenIp and codes written here land
        /// on the shared host.
        /// </summary>
        private readonly PhoneStocktakeHost _host = PhoneStocktakeHost.Instance;
        /// <summary>
        /// Created on the first StartAsync and reused by later ones such as Retry, so repeated
        /// starts never add a second Tick handler.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// A reload that arrives while another is still awaiting returns at once, so a slow query
        /// and the timer never interleave their Clear and Add.
        /// </summary>
        private bool _refreshing;

        private LanAddress? _selectedAddress;
        private BitmapImage? _qrImage;
        private string _joinUrl = string.Empty;
        private string _addressText = string.Empty;
        private string _code = string.Empty;
        private string _codeDraft = string.Empty;
        private bool _isEditingCode;
        private string? _warningText;
        private string? _networkNote;
        private bool _firewallNeedsRepair;

        public StocktakePhonesDialogViewModel(InventoryAudit audit, Action onPromote)
        {
            _audit = audit;
            _onPromote = onPromote;
            RevokeCommand = new RelayCommand(async p => await RevokeAsync(p as PhoneRow));
            RoleCommand = new RelayCommand(async p => await ToggleRoleAsync(p as PhoneRow));
            // Retry reruns all of StartAsync: host start, addresses, firewall check, phone list
            // and timer.
            RetryCommand = new RelayCommand(async _ => await StartAsync());
            FirewallCommand = new RelayCommand(_ => RepairFirewall(), _ => FirewallNeedsRepair);
            EditCodeCommand = new RelayCommand(_ => { CodeDraft = Code; IsEditingCode = true; });
            SaveCodeCommand = new RelayCommand(_ => SaveCode());
            CancelCodeCommand = new RelayCommand(_ => IsEditingCode = false);
        }

        public string AuditName => _audit.AuditName;
        public ObservableCollection<PhoneRow> Phones { get; } = new();
        public ObservableCollection<LanAddress> Addresses { get; } = new();

        public ICommand RevokeCommand { get; }
        public ICommand RoleCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand FirewallCommand { get; }
        public ICommand EditCodeCommand { get; }
        public ICommand SaveCodeCommand { get; }
        public ICommand CancelCodeCommand { get; }

        /// <summary>
        /// Read live from the host with no backing field, so StartAsync raises its change by hand.
        /// </summary>
        public bool IsRunning => _host.IsRunning;
        public BitmapImage? QrImage { get => _qrImage; private set => SetProperty(ref _qrImage, value); }
        public string JoinUrl { get => _joinUrl; private set => SetProperty(ref _joinUrl, value); }
        public string AddressText { get => _addressText; private set => SetProperty(ref _addressText, value); }
        public string Code { get => _code; private set => SetProperty(ref _code, value); }
        public string CodeDraft { get => _codeDraft; set => SetProperty(ref _codeDraft, value); }
        public bool IsEditingCode { get => _isEditingCode; set => SetProperty(ref _isEditingCode, value); }
        public string? WarningText { get => _warningText; private set => SetProperty(ref _warningText, value); }
        public string? NetworkNote { get => _networkNote; private set => SetProperty(ref _networkNote, value); }
        public bool FirewallNeedsRepair { get => _firewallNeedsRepair; private set => SetProperty(ref _firewallNeedsRepair, value); }

        /// <summary>Choosing another address moves the QR code and the typed address to it.</summary>
        public LanAddress? SelectedAddress
        {
            get => _selectedAddress;
            set
            {
                // SetProperty returns false when the same address is picked again, so ChosenIp and
                // the QR are not rebuilt.
                if (!SetProperty(ref _selectedAddress, value)) return;
                _host.ChosenIp = value?.Ip;
                ShowLink();
            }
        }

        /// <summary>Starts (or joins) the phone host, then shows the link and the phones.</summary>
        public async Task StartAsync()
        {
            // A failed start returns false, and the method still lists addresses and phones so the
            // operator sees the warning and can retry.
            var started = await _host.StartAsync(new PhoneStocktakeHostOptions
            {
                Lease = PhoneStocktakeHost.AppLease,
                PublicName = true,
            });
            OnPropertyChanged(nameof(IsRunning));
            // Success clears any earlier warning; CheckFirewall, which runs next, may replace it.
            WarningText = started ? null : "تعذّر تشغيل خادم الهواتف: " + _host.LastError;
            LoadAddresses();
            CheckFirewall();
            await RefreshPhonesAsync();
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _timer.Tick += async (_, _) => await RefreshPhonesAsync();
            }
            _timer.Start();
        }

        public void Stop() => _timer?.Stop();

        private void LoadAddresses()
        {
            var list = LanAddresses.List();
            Addresses.Clear();
            foreach (var a in list) Addresses.Add(a);
            NetworkNote = list.Count == 0
                ? "هذا الكمبيوتر غير متّصل بشبكة — وصّله بواي فاي المحل أو كابل الشبكة ثم اضغط «إعادة المحاولة»"
                : null;
            // The host's publish target is preferred; if it is null or absent from the list the
            // first address is used, and with no addresses SelectedAddress is null.
            var target = _host.PublishTargetIp(list);
            // Written to the field, bypassing the setter, so loading never writes ChosenIp back to
            // the host; the change is raised by hand.
            _selectedAddress = list.FirstOrDefault(a => target != null && a.Ip.Equals(target)) ?? list.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedAddress));
            ShowLink();
        }

        private void ShowLink()
        {
            Code = _host.CodeFor(_audit.Id);
            var ip = _selectedAddress?.Ip;
            // Without an address or a running host the link, typed address and QR are cleared, so
            // nothing stale is left to scan.
            if (ip == null || !_host.IsRunning)
            {
                JoinUrl = string.Empty;
                AddressText = string.Empty;
                QrImage = null;
                return;
            }
            JoinUrl = _host.QrUrlFor(ip, _audit.Id);
            AddressText = _host.TypedAddressFor(ip);
            QrImage = RenderQr(JoinUrl);
        }

        private static BitmapImage? RenderQr(string payload)
        {
            try
            {
                using var gen = new QRCodeGenerator();
                // Error correction level M, 8 pixels per module with quiet zones; the PNG bytes
                // are then decoded into a BitmapImage.
                using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
                var bytes = new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes during EndInit, so the stream is not needed afterwards, and
                // Freeze makes the image usable from any thread.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                // Any encode or decode failure is logged and yields no image rather than throwing
                // into ShowLink.
                PhoneStocktakeLog.Write("رمز QR: " + ex.Message);
                return null;
            }
        }

        private void SaveCode()
        {
            // On rejection the editor stays open with the draft and WarningText shows a fixed
            // message.
            if (!_host.SetCode(_audit.Id, CodeDraft))
            {
                WarningText = "رمز الجرد أربعة أرقام لا يستعملها جردٌ آخر";
                return;
            }
            IsEditingCode = false;
            WarningText = null;
            ShowLink();
        }

        /// <summary>The paired phones with their saved counts, reloaded on the timer.</summary>
        private async Task RefreshPhonesAsync()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IInventoryAuditService>();
                var phones = await service.GetPhonesAsync(_audit.Id);
                // Rows are rebuilt from fresh data each time, so per-row state such as IsRevoking
                // does not survive a reload.
                Phones.Clear();
                foreach (var d in phones) Phones.Add(new PhoneRow(d, this));
            }
            catch (Exception ex)
            {
                PhoneStocktakeLog.Write("قائمة الهواتف: " + ex.Message);
            }
            finally { _refreshing = false; }
        }

        private async Task RevokeAsync(PhoneRow? row)
        {
            if (row == null) return;
            row.IsRevoking = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IInventoryAuditService>();
                // The call flips the current state, so the same command cuts off an active phone
                // and restores a revoked one.
                var (ok, message) = await service.SetPhoneRevokedAsync(row.Id, !row.IsRevoked);
                if (!ok) WarningText = message;
                // The list reloads even after a failed call; if a timer reload is already running,
                // this one is skipped.
                await RefreshPhonesAsync();
            }
            finally { row.IsRevoking = false; }
        }

        /// <summary>Making a phone the supervisor hands the count to it, so this view closes.</summary>
        private async Task ToggleRoleAsync(PhoneRow? row)
        {
            if (row == null) return;
            using (var scope = App.ServiceProvider.CreateScope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IInventoryAuditService>();
                var (ok, message) = await service.SetPhoneSupervisorAsync(row.Id, !row.IsSupervisor);
                if (!ok) { WarningText = message; return; }
            }
            // row.IsSupervisor still holds the value from before the call, so false here means the
            // phone was just promoted.
            if (!row.IsSupervisor)
            {
                // The caller's callback closes the view, so no refresh follows.
                _onPromote();
                return;
            }
            await RefreshPhonesAsync();
        }

        /// <summary>
        /// The firewall rule is keyed to this program's path; when ProcessPath is null the path is
        /// built from the base directory.
        /// </summary>
        private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "pos_app.exe");

        private void CheckFirewall()
        {
            try
            {
                var state = StocktakeFirewall.Check(ExePath);
                // A block-all-inbound state also gets the warning but enables repair only if
                // NeedsRepair says so.
                FirewallNeedsRepair = StocktakeFirewall.NeedsRepair(state);
                var text = StocktakeFirewall.Describe(state);
                if (FirewallNeedsRepair || state == StocktakeFirewallState.BlockAllInbound)
                    WarningText = text;
                else if (StocktakeFirewall.ThirdPartyFirewall() is { } other)
                    NetworkNote = StocktakeFirewall.ThirdPartyText(other);
            }
            catch (Exception ex)
            {
                PhoneStocktakeLog.Write("فحص جدار الحماية: " + ex.Message);
            }
        }

        /// <summary>Runs the repair rules once with the administrator's consent (UAC).</summary>
        private void RepairFirewall()
        {
            try
            {
                // UseShellExecute with the runas verb asks for elevation through UAC; declining
                // throws, which lands in the catch below.
                using var p = Process.Start(new ProcessStartInfo("cmd.exe", StocktakeFirewall.RepairCommand(ExePath))
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                // The wait is capped at 15 seconds; the recheck then runs whether or not the
                // command finished.
                p?.WaitForExit(15000);
            }
            catch (Exception ex)
            {
                WarningText = "لم يُصلَح جدار الحماية: " + ex.Message;
                return;
            }
            CheckFirewall();
        }
    }
}
