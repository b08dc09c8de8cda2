/*
 * Drives the mobile-pairing settings tab. It reads MobilePairService state to set the status text
 * and colour, the slug, the hostname and the QR image, and it runs activation as a chain: runtime
 * check, cloud provisioning, service install, QR render, health check. Each step stops with a
 * status and an error message if it fails. The device list is loaded from the service, kept to
 * active entries, sorted newest first and deduplicated by fingerprint, and the older duplicates
 * are revoked in the background. One shared _cts token cancels calls still running when the tab is
 * deactivated, and IsActivated is derived from StatusColor, so every status change sets the label
 * and the colour together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Mobile;
using QRCoder;

namespace pos_app.Screens.Settings.MobileApp.Pair
{
    public class MobilePairTabViewModel : INotifyPropertyChanged
    {
        private readonly MobilePairService _service;
        /// <summary>
        /// Replaced on each Activate and set to null on Deactivate. While it is null, every call
        /// passes CancellationToken.None, so work started before Activate or after Deactivate
        /// cannot be cancelled.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>الأجهزة المربوطة بالمحل (من السحابة).</summary>
        public ObservableCollection<DeviceItem> Devices { get; }
        public ICommand RefreshDevicesCommand { get; }
        private bool _isLoadingDevices;
        public bool IsLoadingDevices { get => _isLoadingDevices; private set { _isLoadingDevices = value; Notify(); } }
        private string? _devicesError;
        public string? DevicesError { get => _devicesError; private set { _devicesError = value; Notify(); Notify(nameof(HasDevicesError)); } }
        public bool HasDevicesError => !string.IsNullOrEmpty(_devicesError);
        public bool HasDevices => Devices.Count > 0;
        /// <summary>
        /// Neither this nor HasDevices is raised by the IsLoadingDevices or DevicesError setters.
        /// Only LoadDevicesAsync and RevokeDeviceAsync notify them explicitly, after they change
        /// Devices or when a load fails.
        /// </summary>
        public bool ShowEmptyState => !IsLoadingDevices && !HasDevicesError && Devices.Count == 0;

        public MobilePairTabViewModel()
        {
            _service = MobilePairService.Instance;
            // The CanExecute predicates read CanActivate, IsBusy and HasQr. The CanActivate and
            // IsBusy setters call InvalidateRequerySuggested so WPF re-evaluates these predicates.
            ActivateMobileCommand = new RelayCommand(async _ => await ActivateMobileAsync(), _ => CanActivate && !IsBusy);
            RotateCommand = new RelayCommand(async _ => await RotateQrAsync(), _ => HasQr && !IsBusy);
            RefreshDevicesCommand = new RelayCommand(async _ => await LoadDevicesAsync(), null);
            Devices = new ObservableCollection<DeviceItem>();
            // Runs before any Activate, so the status and QR show at once, while _cts is still
            // null.
            LoadState();
        }

        // ───── Properties ─────
        private string _slug = "—";
        public string Slug { get => _slug; private set { _slug = value; Notify(); } }

        private string _hostname = "—";
        public string Hostname { get => _hostname; private set { _hostname = value; Notify(); } }

        // ───── شريط الحالة: ثلاث أيقونات ثابتة الحجم (Path أحادية اللون) ─────
        // ✅ شغّال / 🟡 متوقّف / 🔴 تعذّر — لا SVG هنا (يتضخّم + لا يتلوّن).
        private string _statusLabel = "جارٍ الفحص";
        private string _statusColor = "#6B7280";

        /// <summary>
        /// الكلمات فقط — تُعرض بأيقونة XAML ثابتة. فرّ منها آثار الكود الملوّن
        /// للإيموجي (Variation Selector U+FE0F / ZWJ / الفراغ) لئلا تبقى مرئية.
        /// </summary>
        public string StatusLabel
        {
            get => _statusLabel;
            // Callers pass labels with a leading emoji and a trailing ellipsis, and WordsOnly
            // strips both before the value is stored and bound.
            private set { _statusLabel = WordsOnly(value); Notify(); }
        }
        /// <summary>
        /// Skips every leading character that is not a letter, then trims trailing spaces, dots and
        /// the single ellipsis character, and keeps everything in between. For example, "⏳
        /// Checking..." becomes "Checking". Null or empty input gives an empty string, and so does
        /// a string with no letters, because start runs up to end.
        /// </summary>
        internal static string WordsOnly(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int start = 0, end = text.Length;
            while (start < end && !char.IsLetter(text[start])) start++;
            while (end > start && (text[end - 1] == ' ' || text[end - 1] == '.' || text[end - 1] == '…')) end--;
            return text.Substring(start, end - start);
        }
        /// <summary>
        /// IsActivated and ActivateText are also raised, because both are computed by comparing
        /// _statusColor with ActiveColor.
        /// </summary>
        public string StatusColor { get => _statusColor; private set { _statusColor = value; Notify(); Notify(nameof(IsActivated)); Notify(nameof(ActivateText)); } }

        // نص الزر: "تفعيل" إن لم يُفعَّل، "إعادة التفعيل" بعده.
        public bool IsActivated => _statusColor == ActiveColor;
        public string ActivateText => IsActivated ? "إعادة التفعيل" : "تفعيل";
        private const string ActiveColor = "#10B981";

        private bool _canActivate;
        /// <summary>
        /// Compares before assigning, so an unchanged value raises no notification and no command
        /// requery.
        /// </summary>
        public bool CanActivate { get => _canActivate; private set { if (_canActivate != value) { _canActivate = value; Notify(); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } } }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; private set { if (_isBusy != value) { _isBusy = value; Notify(); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } } }

        private BitmapImage? _qrImage;
        public BitmapImage? QrImage { get => _qrImage; private set { _qrImage = value; Notify(); Notify(nameof(HasQr)); } }
        public bool HasQr => _qrImage != null;
        private string? _errorMessage;
        /// <summary>
        /// The value is passed through FriendlyError.ForPanel before it is stored, so HasError
        /// reflects the converted text, not the raw input.
        /// </summary>
        public string? ErrorMessage { get => _errorMessage; private set { _errorMessage = pos_app.Shared.Helpers.FriendlyError.ForPanel(value); Notify(); Notify(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        // ───── Commands ─────
        public ICommand ActivateMobileCommand { get; }
        public ICommand RotateCommand { get; }

        // ───── Lifecycle ─────
        public void Activate()
        {
            // Cancels calls still running from the previous visit before making a new token.
            // Devices are loaded only when a shop token exists.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            LoadState();
            if (_service.HasShopToken) _ = LoadDevicesAsync();
        }
        public void Deactivate()
        {
            _cts?.Cancel();
            _cts = null;
        }

        // ───── أدوار: الكاشير = جهاز تجارة فقط ─────
        // الكاشير لا يدير موبايل ولا يرى شيئاً منه — الربط يتم عبر السيرفر.
        private static bool IsCashierDevice()
        {
            try
            {
                var cfg = pos_app.Configuration.DatabaseConfigManager.LoadConfig();
                return cfg != null &&
                       pos_app.Configuration.DatabaseConfigManager.DetectModeFromConfig(cfg) == "Cashier";
            }
            catch { return false; }
        }

        // ───── Logic ─────
        private void LoadState()
        {
            ErrorMessage = null;
            // كاشير: السيرفر يفعّل الموبايل في قاعدة السحابة — لا تفعيل
            // ولا وصول من هذه الشاشة. رسالة إيضاحية بدل "فعّل ترخيص المحل أوّلاً"
            // (ترخيص الفرع غير متاح في نظام الفروع المركزي).
            if (!_service.HasShopToken)
            {
                StatusLabel = IsCashierDevice() ? "يُفعَّل من السيرفر" : "فعّل ترخيص المحل أوّلاً";
                StatusColor = "#DC2626";
                Slug = "—"; Hostname = "—";
                CanActivate = false;
                ClearQr();
                return;
            }
            var st = _service.GetLocalState();
            // Counts as active only when Provisioned is set and PairQr is non-empty. A provisioned
            // state without a QR falls into the ready-to-activate branch.
            if (st != null && st.Provisioned && !string.IsNullOrEmpty(st.PairQr))
            {
                Slug     = string.IsNullOrEmpty(st.Slug)     ? "—" : st.Slug;
                Hostname = string.IsNullOrEmpty(st.Hostname) ? "—" : st.Hostname;
                RenderQr(st.PairQr);
                StatusLabel = "🟢 تطبيق الموبايل مُفعّل";
                StatusColor = ActiveColor;
            }
            else
            {
                Slug = "—"; Hostname = "—";
                ClearQr();
                StatusLabel = "🟡 جاهز للتفعيل";
                StatusColor = "#F59E0B";
            }
            // Set in both branches, so an already-active shop can run activation again (the button
            // then reads as re-activation).
            CanActivate = true;
        }

        private async Task ActivateMobileAsync()
        {
            ErrorMessage = null;
            // Disables both commands while the chain runs. The finally block restores IsBusy and
            // CanActivate on every exit, including early returns and exceptions.
            IsBusy = true; CanActivate = false;
            try
            {
                StatusLabel = "⏳ جارٍ التحقق من المكوّنات...";
                // ConfigureAwait(true) keeps each continuation on the captured UI context, where
                // the following property setters and the Devices refresh run.
                var rt = await MobileRuntimeInstaller.EnsureRuntimeAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
                if (!rt.Ready)
                {
                    StatusLabel = "🟡 قيد الإعداد"; StatusColor = "#F59E0B";
                    ErrorMessage = rt.Message;
                    return;
                }

                StatusLabel = "⏳ جارٍ تجهيز السحابة (نفق + رمز)...";
                var pr = await _service.ProvisionAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
                if (!pr.Success)
                {
                    StatusLabel = "🔴 فشل التجهيز"; StatusColor = "#DC2626";
                    ErrorMessage = pr.Error;
                    return;
                }
                StatusLabel = "⏳ جارٍ تثبيت الخدمات...";
                // Uses the tunnel token and local port from the provisioning result. A successful
                // provision is relied on to have filled TunnelToken, Slug, Hostname and PairQr.
                var inst = await MobileRuntimeInstaller.InstallServicesAsync(pr.TunnelToken!, pr.LocalPort, _cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
                if (!inst.Ok)
                {
                    StatusLabel = "🔴 فشل التثبيت"; StatusColor = "#DC2626";
                    ErrorMessage = inst.Error;
                    return;
                }
                // Slug, hostname and QR are shown before the health check, so a failed check still
                // leaves the new QR visible, with a warning status and message.
                Slug = pr.Slug!; Hostname = pr.Hostname!;
                RenderQr(pr.PairQr!);
                StatusLabel = "⏳ جارٍ التحقق من الاتصال...";
                var hc = await MobileHealthCheck.RunAsync(pr.LocalPort, pr.Hostname, _cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
                if (hc.Ok) { StatusLabel = "🟢 تطبيق الموبايل مُفعّل"; StatusColor = ActiveColor; }
                else       { StatusLabel = "🟡 مُثبَّت — لكن لا يصل"; StatusColor = "#F59E0B"; ErrorMessage = hc.Message; }
                // Not awaited, so the finally block runs before the device list finishes loading.
                _ = LoadDevicesAsync();
            }
            finally { IsBusy = false; CanActivate = true; }
        }

        private async Task RotateQrAsync()
        {
            // Declining the confirmation returns before IsBusy is touched. Already-paired phones
            // are unaffected by rotation.
            if (!pos_app.Shared.Helpers.DialogHelper.ConfirmDestructive(
                "الرمز الجديد يُبطل ورقة الرمز القديمة المطبوعة.\nالهواتف المربوطة حالياً تبقى تعمل (لفصلها استخدم زر الفصل).\n\nمتابعة؟",
                "رمز ربط جديد", "رمز جديد"))
                return;
            IsBusy = true;
            try
            {
                // Success needs both ok and a non-empty QR. Otherwise the current QR stays, and
                // the error shows err or a fallback text.
                var (ok, err, qr) = await _service.RotateQrAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
                if (ok && !string.IsNullOrEmpty(qr))
                {
                    RenderQr(qr);
                    ErrorMessage = null;
                }
                else ErrorMessage = err ?? "فشل التدوير";
            }
            finally { IsBusy = false; }
        }

        private void RenderQr(string payload)
        {
            try
            {
                using var gen = new QRCodeGenerator();
                // Medium error correction, and requestedVersion -1 lets the library pick the
                // smallest version that fits the payload.
                using var qrData = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: false, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default, requestedVersion: -1);
                var png = new PngByteQRCode(qrData);
                // Eight pixels per module, with the quiet-zone border included.
                var bytes = png.GetGraphic(8, drawQuietZones: true);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                // needed afterwards. Freeze makes the bitmap immutable and usable from any thread.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                QrImage = bmp;
            }
            catch (Exception ex)
            {
                // A render failure leaves the previous QrImage in place and only sets the error.
                ErrorMessage = "فشل توليد صورة QR: " + ex.Message;
            }
        }

        private void ClearQr()
        {
            QrImage = null;
        }

        private async Task LoadDevicesAsync()
        {
            // Without a shop token the list is emptied and no service call is made.
            if (!_service.HasShopToken)
            {
                Devices.Clear();
                Notify(nameof(HasDevices));
                Notify(nameof(ShowEmptyState));
                return;
            }
            IsLoadingDevices = true;
            DevicesError = null;
            var list = await _service.ListDevicesAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(true);
            IsLoadingDevices = false;
            if (!list.Success)
            {
                DevicesError = list.Error;
                Notify(nameof(ShowEmptyState));
                return;
            }
            // الأحدث تجربةً أولاً — ثم تُفلتَر المكررات: في الوضع اليدوي كانت كل
            // "دورة" تعطي افتراضياً device_id جديداً، فتراكم جهاز الكاشير نفسه عشرات
            // المرات. المكرر هوية الجهاز = بصمة الجهاز (fingerprint) — الأحدث يبقى معروضاً.
            var ordered = list.Devices.Where(d => d.IsActive)
                .OrderByDescending(d => d.LastSeenAt ?? d.CreatedAt ?? DateTime.MinValue).ToList();
            // The list is now ordered by LastSeenAt, falling back to CreatedAt and then MinValue.
            // Walking it newest first keeps the first entry per fingerprint and moves the later,
            // older ones into stale.
            var stale = new List<MobilePairService.DeviceInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visible = new List<MobilePairService.DeviceInfo>();
            // Fingerprints are compared case-insensitively, and blank ones are never deduplicated.
            // For example, active entries fingerprinted "AB" (newest), "ab" (older) and blank:
            // "AB" is shown, "ab" goes to stale, and the blank one is shown.
            foreach (var d in ordered)
            {
                if (string.IsNullOrWhiteSpace(d.Fingerprint)) { visible.Add(d); continue; }
                if (seen.Add(d.Fingerprint)) visible.Add(d);
                else stale.Add(d);
            }
            // The collection is rebuilt as a whole. Each DeviceItem gets this view model so its
            // own revoke action can call back into RevokeDeviceAsync.
            Devices.Clear();
            foreach (var d in visible) Devices.Add(new DeviceItem(this, d));
            Notify(nameof(HasDevices));
            Notify(nameof(ShowEmptyState));
            // تنظيف صامت للمتكررات.
            if (stale.Count > 0) _ = RevokeStaleDuplicatesAsync(stale);
        }

        /// <summary>
        /// Revokes one device at a time without a cancellation token, ignoring results and
        /// swallowing exceptions. Nothing here touches the UI, so ConfigureAwait(false) is used.
        /// </summary>
        private async Task RevokeStaleDuplicatesAsync(List<MobilePairService.DeviceInfo> stale)
        {
            foreach (var d in stale)
            {
                try { await _service.RevokeDeviceAsync(d.Id).ConfigureAwait(false); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Confirms with the user, marks the item busy during the call, and on success removes it
        /// locally without reloading the list. On failure the item stays and the error shows in a
        /// dialog.
        /// </summary>
        internal async Task RevokeDeviceAsync(DeviceItem item)
        {
            const string note = "عند فتح التطبيق على الجهاز وهو متصل بالإنترنت يُخرَج ويحتاج قراءة QR جديد لإعادة الربط (ما لم يُرفع من فواتيره يبقى عليه ويُرفع بعد إعادة الربط).";
            if (!pos_app.Shared.Helpers.DialogHelper.ConfirmDestructive(
                $"هل تريد فصل هذا الجهاز؟\n\n📱 {item.DisplayLabel}\nالنوع: {item.KindArabic}\n\n{note}\n\nلإيقاف الموظف فوراً ونهائياً أوقف حسابه أيضاً من إعدادات الموظفين.",
                "تأكيد فصل الجهاز", "فصل الجهاز"))
                return;
            item.IsRevoking = true;
            var (ok, err) = await _service.RevokeDeviceAsync(item.Id).ConfigureAwait(true);
            item.IsRevoking = false;
            if (ok)
            {
                Devices.Remove(item);
                Notify(nameof(HasDevices));
                Notify(nameof(ShowEmptyState));
            }
            else
            {
                pos_app.Shared.Helpers.DialogHelper.SafeShow("فشل الفصل: " + err, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName makes a bare Notify() raise the name of the property whose setter
        /// called it.
        /// </summary>
        private void Notify([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
