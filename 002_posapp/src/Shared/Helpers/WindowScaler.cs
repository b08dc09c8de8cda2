/*
 * Setting the attached FitContent property to true on a Window subscribes to its Loaded event.
 * Setup then reads the content's measured size and scales it down with a LayoutTransform so it
 * fits the screen work area. It wraps the content in a named host Grid and centres the window. The
 * host's name marks the window as already processed. While the content is not yet measured, Setup
 * re-queues itself on the dispatcher up to a fixed number of retries.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// تَصغير نَوافِذ الإدخال تَلقائياً لِلشاشات الصَّغيرة (1366×768):
    /// يُلَفّ المُحتوى بِـScaleTransform (LayoutTransform)، ويُضبَط حَجم النافِذة بَعد حِساب
    /// الحَجم الطَّبيعي (يَشمل الأنماط المُحمَّلة) فَتبقى ضِمن مِنطَقة العَمَل وتُوسَّط عَليها.
    /// الاستعمال:
    ///   في XAML     → helpers:WindowScaler.FitContent="True"
    ///   في الكود    → WindowScaler.SetFitContent(this, true) في المُنشئ
    /// </summary>
    public static class WindowScaler
    {
        /// <summary>
        /// Setup checks for this name on the window's Content to recognise a window it has already
        /// wrapped.
        /// </summary>
        private const string HostName = "__WindowScalerHost";

        public static readonly DependencyProperty FitContentProperty =
            DependencyProperty.RegisterAttached(
                "FitContent", typeof(bool), typeof(WindowScaler),
                new PropertyMetadata(false, OnFitContentChanged));

        public static bool GetFitContent(DependencyObject o) => (bool)o.GetValue(FitContentProperty);
        public static void SetFitContent(DependencyObject o, bool v) => o.SetValue(FitContentProperty, v);

        private static void OnFitContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window w) return;
            // Only a change to true subscribes. Setting the property back to false leaves the
            // Loaded handler in place. A repeated run ends at the host-name check.
            if (e.NewValue is bool b && b)
                w.Loaded += (_, _) => Setup(w);
        }

        // إن لم يَكتمل قياس المحتوى بَعد Loaded نُعيد المُحاولة بِحَدّ أقصى لِعدد المُحاولات.
        private const int MaxSetupRetries = 20;

        private static void Setup(Window w) => Setup(w, 0);

        private static void Setup(Window w, int retry)
        {
            if (w.Content is Grid g && g.Name == HostName)  // التَّصغير مَرَّة واحِدة فَقط
                return;
            if (w.Content is not FrameworkElement content)
                return;

            // ActualWidth and ActualHeight are still 0 or NaN until a layout pass completes, which
            // is why the check below retries.
            var natW = content.ActualWidth;   // الحَجم الطَّبيعي بَعد تَطبيق الأنماط
            var natH = content.ActualHeight;

            // قياس غير مُكتمِل (NaN أو صِفر) → نُعيد المُحاولة حتى الحد الأقصى.
            if (double.IsNaN(natW) || double.IsNaN(natH) || natW < 1 || natH < 1)
            {
                if (retry >= MaxSetupRetries) return;   // استَسلم بِهدوء
                // The retry is posted at Loaded priority, so it runs after pending layout work.
                // After 20 retries the window is left unscaled.
                w.Dispatcher.BeginInvoke(new Action(() => Setup(w, retry + 1)), DispatcherPriority.Loaded);
                return;
            }

            // The work area is read once and captured by Center, so later changes to the work area
            // are not reflected when re-centring.
            var wa = SystemParameters.WorkArea;    // منطقة العمل (تستثني الشريط السفلي)

            // 1) نَفصل المحتوى من النافذة أولاً
            w.Content = null;

            // 2) تَثبيت بُعد المحتوى قَبل الـtransform
            content.Width  = natW;
            // Fixing the size to the measured values makes the transform scale from the natural
            // size, instead of letting the content stretch to the resized window.
            content.Height = natH;
            content.HorizontalAlignment = HorizontalAlignment.Center;
            content.VerticalAlignment   = VerticalAlignment.Center;

            // 3) تصغير المحتوى لملاءمة منطقة العمل — لا يتجاوز المقياس 1
            double f = Math.Min(1.0, Math.Min((wa.Width - 28) / natW, (wa.Height - 72) / natH));
            // Example with a 1366×728 work area and 1200×900 content: the width ratio is
            // (1366−28)/1200 ≈ 1.115 and the height ratio is (728−72)/900 ≈ 0.729, so f ≈ 0.729.
            // The lower bound stops very tall content from shrinking below 0.4.
            f = Math.Max(0.4, f);                  // فلا يَصبح غير قابل للاستعمال
            // A LayoutTransform, unlike a RenderTransform, changes the size that layout sees, so
            // SizeToContent below gets the reduced size.
            content.LayoutTransform = new ScaleTransform(f, f);

            // 4) نعيد المحتوى داخل عُقدة شفافة مُسمّاة (تمنع التَّصغير مرة ثانية)
            var host = new Grid { Name = HostName, Background = Brushes.Transparent };
            host.Children.Add(content);
            // The content has to be detached before it is added to the host, because an element
            // can have only one logical parent.
            w.Content = host;

            // 5) ضبط النافذة بعد حساب الحجم الطبيعي
            w.MaxWidth  = wa.Width;
            w.MaxHeight = wa.Height;
            // The window now sizes itself from the scaled host, limited by the MaxWidth and
            // MaxHeight set just above.
            w.SizeToContent = SizeToContent.WidthAndHeight;
            w.WindowStartupLocation = WindowStartupLocation.Manual; // فلا يقفزُ لمركز الشاشة بعد الإعادة

            // 6) توسيط النافذة على منطقة العمل بعد القياس وعند كل تغيير في حجمها
            w.SizeChanged += (_, _) => Center();
            // Centring runs once after layout and again on every size change.
            w.Dispatcher.BeginInvoke(new Action(Center), DispatcherPriority.Loaded);

            void Center()
            {
                var actualW = w.ActualWidth;
                var actualH = w.ActualHeight;
                // Skipped while the window has no size yet. Math.Max(0, ...) pins a window larger
                // than the work area to its top-left corner rather than using a negative offset.
                if (actualW < 1 || actualH < 1) return;
                w.Left = wa.Left + Math.Max(0, (wa.Width - actualW) / 2);
                w.Top  = wa.Top + Math.Max(0, (wa.Height - actualH) / 2);
            }
        }
    }
}
