/*
 * Checks for, shows and installs updates through UpdateService.Instance. The constructor shows an
 * update the service already has cached; otherwise RefreshAsync asks the service once the window
 * loads. UpdateNow_Click downloads and installs with a progress bar and asks the user before going
 * on when the backup fails. The _busy flag and the shared cancellation source keep the buttons,
 * retry and closing from running during an install.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Shared.Windows
{
    /// <summary>نافذة التحديث.</summary>
    public partial class UpdateDialog : Window
    {
        /// <summary>
        /// Set from the start of an install until ReEnable; while set, Retry, Update Now and both
        /// close buttons do nothing. After a successful start it is never cleared, because the
        /// application shuts down.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set when the constructor already showed a cached update, so the Loaded handler skips the
        /// server check.
        /// </summary>
        private bool _preShown;
        /// <summary>
        /// A new source is made for each install attempt and cancelled when the window closes;
        /// ReEnable disposes it and resets it to null.
        /// </summary>
        private CancellationTokenSource? _cts;

        public UpdateDialog()
        {
            InitializeComponent();
            // لا تتجاوز ارتفاع مساحة العمل.
            MaxHeight = SystemParameters.WorkArea.Height - 8;
            var svc = UpdateService.Instance;
            // Only Major.Minor.Build is shown; any fourth component is left out.
            CurrentVersionText.Text =
                $"{svc.CurrentVersion.Major}.{svc.CurrentVersion.Minor}.{svc.CurrentVersion.Build}";

            var cached = svc.Latest;
            if (cached != null && !svc.IsTooOld(cached)
                && Version.TryParse(cached.Version, out var v)
                && new Version(v.Major, v.Minor, Math.Max(0, v.Build)) > svc.CurrentVersion)
            {
                ShowAvailable(cached);
                _preShown = true;
            }

            Loaded += async (_, _) =>
            {
                // عند الفتح اليدوي (لا تحديث معروف مسبقاً) نسأل الخادم مباشرة.
                if (!_preShown) await RefreshAsync();
            };
            // يُعاد التوسيط دائماً بحيث تظل النافذة داخل مساحة العمل مهما تغيّر حجم المحتوى.
            Loaded += (_, _) => Recenter();
            // Notes or the progress area can appear after load and change the height, so every
            // size change centres the window again.
            SizeChanged += (_, _) => Recenter();
            // Cancelling makes a pending ApplyAsync end in OperationCanceledException, which
            // UpdateNow_Click swallows.
            Closing += (_, _) => { try { _cts?.Cancel(); } catch { } };
        }

        /// <summary>
        /// Also hides Retry and the progress area, so it can replace an Offline or Error state from
        /// an earlier check.
        /// </summary>
        private void ShowAvailable(UpdateManifest m)
        {
            StatusTitle.Text = "يوجد تحديث جديد 🎉";
            LatestVersionText.Text = m.Version;
            VersionsBox.Visibility = Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(m.NotesAr))
            {
                NotesText.Text = m.NotesAr;
                NotesBox.Visibility = Visibility.Visible;
            }

            SecurityNote.Visibility = Visibility.Visible;
            RetryBtn.Visibility = Visibility.Collapsed;
            ProgressArea.Visibility = Visibility.Collapsed;
            UpdateNowBtn.IsEnabled = true;
        }

        private void ShowTooOld(UpdateManifest m)
        {
            StatusTitle.Text = UpdateService.TooOldText;
            LatestVersionText.Text = m.Version;
            VersionsBox.Visibility = Visibility.Visible;
            UpdateNowBtn.IsEnabled = false;
        }

        /// <summary>يوسّط النافذة داخل مساحة العمل.</summary>
        private void Recenter()
        {
            var wa = SystemParameters.WorkArea;
            // Before layout the actual size is zero, so centring is skipped. A 1920-wide work area
            // and a 480-wide window give Left = wa.Left + 720; a window taller than the work area
            // is pinned to its top by Math.Max.
            if (ActualWidth < 1 || ActualHeight < 1) return;
            Left = wa.Left + Math.Max(0, (wa.Width - ActualWidth) / 2);
            Top = wa.Top + Math.Max(0, (wa.Height - ActualHeight) / 2);
        }

        private async Task RefreshAsync()
        {
            // Every panel is hidden and Update Now disabled first, so nothing from an earlier
            // result stays visible while the check runs.
            StatusTitle.Text = "جاري البحث عن تحديث…";
            VersionsBox.Visibility = Visibility.Collapsed;
            NotesBox.Visibility = Visibility.Collapsed;
            SecurityNote.Visibility = Visibility.Collapsed;
            RetryBtn.Visibility = Visibility.Collapsed;
            ProgressArea.Visibility = Visibility.Collapsed;
            UpdateNowBtn.IsEnabled = false;

            var svc = UpdateService.Instance;
            CurrentVersionText.Text =
                $"{svc.CurrentVersion.Major}.{svc.CurrentVersion.Minor}.{svc.CurrentVersion.Build}";
            UpdateCheckResult r;
            // Any exception is treated as Error and lands in the default branch, which offers
            // Retry.
            try { r = await svc.CheckAsync(); }
            catch { r = UpdateCheckResult.Error; }

            switch (r)
            {
                case UpdateCheckResult.UpdateAvailable:
                    ShowAvailable(svc.Latest!);
                    break;
                case UpdateCheckResult.TooOldForUpdate:
                    ShowTooOld(svc.Latest!);
                    break;
                case UpdateCheckResult.UpToDate:
                    StatusTitle.Text = "أنت تستخدم أحدث إصدار ✓";
                    // Falls back to the current version text when the service gives none; the
                    // versions box shows only when a manifest exists.
                    LatestVersionText.Text = svc.LatestVersionText ?? CurrentVersionText.Text;
                    if (svc.Latest != null) VersionsBox.Visibility = Visibility.Visible;
                    UpdateNowBtn.IsEnabled = false;
                    break;
                case UpdateCheckResult.Offline:
                    StatusTitle.Text = "لا يوجد اتصال بالإنترنت — تحقق من الشبكة وحاول مرة أخرى";
                    RetryBtn.Visibility = Visibility.Visible;
                    break;
                default:
                    StatusTitle.Text = "تعذر البحث عن تحديث الآن — حاول مرة أخرى";
                    RetryBtn.Visibility = Visibility.Visible;
                    break;
            }
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            await RefreshAsync();
        }

        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var svc = UpdateService.Instance;
            var m = svc.Latest;
            if (m == null) return;

            _busy = true;
            UpdateNowBtn.IsEnabled = false;
            LaterBtn.IsEnabled = false;
            CloseX.IsEnabled = false;
            RetryBtn.Visibility = Visibility.Collapsed;
            ProgressArea.Visibility = Visibility.Visible;
            Bar.Value = 0;
            ProgressText.Text = "بدء التنزيل…";

            _cts = new CancellationTokenSource();
            // Progress<double> is created on the UI thread, so its callback runs there and may
            // touch controls. A value of 0.375 sets the bar to 37.5 and the text to 37%; at 1 the
            // text switches to the preparing and backup message.
            var progress = new Progress<double>(v =>
            {
                Bar.Value = v * 100d;
                ProgressText.Text = v < 1
                    ? $"جاري تنزيل التحديث… {(int)(v * 100)}%"
                    : "اكتمل التنزيل — جاري التجهيز ونسخة احتياطية…";
            });

            try
            {
                // The third argument is false on the first attempt; the call is repeated with true
                // only after the user confirms going on without a backup.
                var result = await svc.ApplyAsync(m, progress, false, _cts.Token);
                if (result == UpdateApplyResult.BackupFailed)
                {
                    if (!DialogHelper.ConfirmDestructive(
                        "تعذّرت النسخة الاحتياطية من بياناتك قبل التحديث، فتوقّف التحديث ولم يتغيّر شيء.\n\n"
                        + "الأفضل أن تحلّ السبب أوّلاً (مساحة القرص مثلاً) ثم تحاول من جديد.\n"
                        + "إن تابعت بلا نسخة فلن تستطيع الرجوع إلى ما قبل التحديث.",
                        "لا توجد نسخة احتياطية", "متابعة بلا نسخة"))
                    {
                        ProgressArea.Visibility = Visibility.Collapsed;
                        StatusTitle.Text = "توقّف التحديث — نظامك يعمل بشكل طبيعي ولم يتغيّر شيء.";
                        ReEnable();
                        return;
                    }
                    result = await svc.ApplyAsync(m, progress, true, _cts.Token);
                }

                if (result == UpdateApplyResult.Launched)
                {
                    ProgressText.Text = "جاري التثبيت… سيفتح النظام من جديد تلقائيا، يرجى الانتظار.";
                    // The short delay lets the user read the installing message before the
                    // application shuts down.
                    await Task.Delay(900);
                    Application.Current.Shutdown();
                    return;
                }

                // لم يبدأ التثبيت: نُعيد التفعيل (النظام الحالي يبقى سالماً).
                ProgressArea.Visibility = Visibility.Collapsed;
                StatusTitle.Text = "لم يبدأ التحديث — نظامك يعمل بشكل طبيعي، يمكنك المحاولة لاحقا.";
                ReEnable();
            }
            catch (OperationCanceledException)
            {
                // متروك — إغلاق النافذة
            }
            catch (Exception ex)
            {
                ProgressArea.Visibility = Visibility.Collapsed;
                StatusTitle.Text = "تعذر إكمال التحديث — بياناتك سليمة ولم يتغير شيء.";
                DialogHelper.ShowWarning("تفاصيل: " + ex.Message
                    + "\n\nيمكنك المحاولة لاحقا. النظام الحالي يعمل بشكل طبيعي.", "تحديث");
                ReEnable();
            }
        }

        private void ReEnable()
        {
            _busy = false;
            UpdateNowBtn.IsEnabled = true;
            LaterBtn.IsEnabled = true;
            CloseX.IsEnabled = true;
            try { _cts?.Dispose(); _cts = null; } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Both the ✕ and Later buttons use this handler.
            if (_busy) return; // أثناء التنزيل/التثبيت لا يُغلق
            try { Close(); } catch { }
        }
    }
}
