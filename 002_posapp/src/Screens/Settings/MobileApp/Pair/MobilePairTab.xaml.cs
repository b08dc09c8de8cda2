/*
 * Backs the pairing tab. DeviceItem wraps one paired device's info as display text and carries its
 * own revoke command, which hands the item back to MobilePairTabViewModel. MobilePairTab creates
 * that view model and switches it on and off as the tab is loaded, unloaded, shown or hidden.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Settings.MobileApp.Pair
{
    /// <summary>
    /// عنصر في قائمة الأجهزة المتصلة — كل بطاقة فيها اسم الجهاز + آخر ظهور + زر "إلغاء".
    /// زر الإلغاء يشتغل على عنصر واحد بس —
    /// الفئة نفسها تحمل الـ command الخاص بها لكل صف.
    /// </summary>
    public class DeviceItem : INotifyPropertyChanged
    {
        private readonly MobilePairTabViewModel _parent;
        private readonly Shared.Services.MobilePairService.DeviceInfo _info;
        private bool _isRevoking;

        public event PropertyChangedEventHandler? PropertyChanged;

        public DeviceItem(MobilePairTabViewModel parent, Shared.Services.MobilePairService.DeviceInfo info)
        {
            _parent = parent;
            _info = info;
            // Each card's command passes the item itself, so the parent knows which single device
            // to revoke.
            RevokeCommand = new RelayCommand(async _ => await _parent.RevokeDeviceAsync(this));
        }

        public string Id => _info.Id;
        public string Kind => _info.Kind;
        /// <summary>
        /// Kinds not listed here are shown as their raw value.
        /// </summary>
        public string KindArabic => _info.Kind switch
        {
            "android" => "أندرويد",
            "desktop" => "سطح المكتب",
            "server" => "سيرفر",
            _ => _info.Kind,
        };
        public string DisplayLabel => string.IsNullOrWhiteSpace(_info.Label) ? "(بدون اسم)" : _info.Label;

        public string LastSeenDisplay
        {
            get
            {
                // The last-seen time falls back to the creation time. When neither is set, a dash
                // is shown.
                if (!(_info.LastSeenAt ?? _info.CreatedAt).HasValue) return "—";
                var dt = (_info.LastSeenAt ?? _info.CreatedAt)!.Value.ToLocalTime();
                var diff = DateTime.Now - dt;
                // Bands truncate: 90 minutes reads as 1 hour and 3.5 days as 3 days. From 30 days
                // on, the plain date is shown instead.
                if (diff.TotalMinutes < 2) return "الآن";
                if (diff.TotalHours < 1) return $"قبل {(int)diff.TotalMinutes} دقيقة";
                if (diff.TotalDays < 1) return $"قبل {(int)diff.TotalHours} ساعة";
                if (diff.TotalDays < 30) return $"قبل {(int)diff.TotalDays} يوم";
                return dt.ToString("yyyy-MM-dd");
            }
        }

        public bool IsRevoking
        {
            get => _isRevoking;
            internal set
            {
                // Raises PropertyChanged only on a real change. The XAML disables the revoke
                // button while this is true.
                if (_isRevoking == value) return;
                _isRevoking = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRevoking)));
            }
        }

        public ICommand RevokeCommand { get; }
    }

    /// <summary>
    /// <para>"توصيل الهاتف/الجهاز" — اربط الهاتف أو الكمبيوتر بالبرنامج بباركود بدل التوكن</para>
    /// <para>الجزء الخاص بإنشاء الباركود والربط التلقائي ومنفذ التطبيق والأجهزة المتصلة</para>
    /// </summary>
    public partial class MobilePairTab : UserControl
    {
        private MobilePairTabViewModel? _vm;

        public MobilePairTab()
        {
            InitializeComponent();
            _vm = new MobilePairTabViewModel();
            DataContext = _vm;

            // The first display raises both Loaded and IsVisibleChanged, so Activate and
            // Deactivate can each run twice in a row and must tolerate repeats.
            Loaded += (_, _) => _vm?.Activate();
            Unloaded += (_, _) => _vm?.Deactivate();

            // IsVisibleChanged بيظهر لما التبويب نفسه اتخفى/اتظهر — الـ UserControl نفسه
            // مش بيتّفكّ من الـ visual tree فـ Loaded/Unloaded مش بيتطلقوش تلقائي في
            // الحالة دي، فالتفعيل والإيقاف بيتبعوا الظهور.
            IsVisibleChanged += (_, e) =>
            {
                if (_vm == null) return;
                if ((bool)e.NewValue) _vm.Activate();
                else _vm.Deactivate();
            };
        }
    }
}
