/*
 * Builds and sends the printed receipt for a sold recharge card, either from a dialog the cashier
 * opens for one card or automatically for every card of a finished sale. Both paths hand a
 * PrintJob to PrintDoor whose Send callback builds a WPF Grid receipt only when it is called: a
 * narrow layout sized by measuring text against the thermal paper's content width, or a fixed
 * 302-wide layout. Each receipt shows the card value, a QR code of the dial string, the PIN framed
 * by an operator dial prefix and '#', and a timestamp; the operator is recognized from the company
 * code by lowercase equality or substring tests. The dialog path reports success through the
 * OnPrinted callback, while the automatic path counts failures and raises one warning message for
 * the whole batch. A plain-text ESC/POS receipt builder and a printer-name lookup sit alongside
 * for direct raw printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Helpers;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Dialogs;

/// <summary>
/// نافذة إعادة طباعة الكرت
/// </summary>
public partial class CardPrintDialog : BaseResponsiveDialog
{
    /// <summary>
    /// خيوط عربية متجمّدة: تُبنى مرة واحدة بعد البذر — لا FindFont ولا
    /// استدعاء ToString في مسار قياس/عرض الطباعة (نفس عطل LoginWindow).
    /// </summary>
    private static FontFamily FrozenFont(string name) => new FontFamily(name);

    /// <summary>
    /// Built once in the static initializer and shared by every PinPart and by NarrowPinSize, so
    /// the width measured for the PIN uses the same family that later renders it; the
    /// comma-separated name lets WPF fall back to the second face when the first is not installed.
    /// </summary>
    private static readonly FontFamily PinFont = FrozenFont("Consolas, Courier New");
    /// <summary>
    /// Shared header and footer family for the narrow layout; the wide layouts create their own
    /// FontFamily instances with the same fallback list on every build.
    /// </summary>
    private static readonly FontFamily TextFont = FrozenFont("Segoe UI, Tahoma, Arial");

    /// <summary>
    /// Card shown and printed by this dialog; assigned only by the data constructor and read by
    /// OnPrint_Click.
    /// </summary>
    private readonly SoldCardInfo _cardInfo;

    /// <summary>
    /// test seam: replaces only the spooler write.
    /// </summary>
    internal static Func<SoldCardInfo, bool>? PrintOverrideForTest;

    /// <summary>
    /// 58mm branch of the card dial-code receipt, laid out on the
    /// measured narrow sheet and sized against its content width.
    /// </summary>
    private static Grid NarrowCardReceipt(SoldCardInfo card, bool brandedHeader)
    {
        // Paper width fixes the Grid width and both layout passes; the smaller content width is
        // what the value line and the PIN row are fitted into, because the text sits inside the
        // stack's horizontal margins.
        var paper = pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.Width;
        var content = pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.ContentWidth;
        // One grey brush is reused for the prefix, the '#' tail, the timestamp and the thank-you
        // line.
        var mutedBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));

        // RightToLeft lays out the Arabic text; the PIN row switches back to LeftToRight below so
        // digits and dial symbols keep their dialing order.
        var root = new Grid
        {
            Width = paper,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft,
        };
        // The horizontal margin is the paper's own side margin, which is why fitting uses the
        // content width rather than the full paper width.
        var stack = new StackPanel
        {
            // вертикальное уплотнение — 5; горизонталь по полю бумаги.
            Margin = new Thickness(
                pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.MarginHorizontal,
                5,
                pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.MarginHorizontal,
                5),
        };

        // الهيدر: المنظومة + اسم الشركة فقط (العنوان العام والعنوان الثانوي محذوفان).
        string narrowHeader = NarrowHeader(brandedHeader);
        // An empty header means either no company name on an unbranded receipt or a failed
        // database read; in both cases the line is left out instead of printing a blank row.
        if (narrowHeader.Length > 0)
        {
            // Wrapping lets a long branded header break onto more lines rather than be clipped,
            // since the header is not size-fitted like the value line.
            stack.Children.Add(new TextBlock
            {
                Text = narrowHeader,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                FontFamily = TextFont,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Black,
                Margin = new Thickness(0, 0, 0, 2),
            });
        }

        // The cast drops any fraction, so a value of 10.75 prints as 10; an empty company code
        // yields an empty short name and leaves only the number and a trailing space.
        var value = $"{(int)card.Value} {GetSimpleNameStatic(card.CompanyCode)}";
        // FitSize receives 26 as the starting size, the content width, bold weight and a floor of
        // 12, so the size it returns is measured with the same weight the TextBlock renders.
        stack.Children.Add(new TextBlock
        {
            Text = value,
            // Fit against the measured CONTENT box — at a fixed 26
            // a long value bleeds past the right edge.
            FontSize = pos_app.Shared.Helpers.Printing.Theme.ThermalComponents.FitSize(
                value, 26, content, weight: FontWeights.Bold, min: 12),
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0),
        });

        // Code QR — standalone.
        var qr = CreateQrStatic(BuildDialCodeStatic(card.CompanyCode, card.PIN), pixelSize: 80);
        // CreateQrStatic returns null on any encoding or imaging error, so the receipt still
        // prints without the code instead of failing the whole job.
        if (qr != null)
        {
            stack.Children.Add(qr);
        }

        // One-unit grey rule separating the value and QR block from the PIN row.
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
            Margin = new Thickness(0, 3, 0, 3),
        });

        // الرقم السري — محفوظ كما هو (тонированный префикс + жирный PIN).
        // Size the PIN to the content box; the prefix keeps its
        // proportion to the PIN.
        var dialPrefix = GetDialPrefixStatic(card.CompanyCode);
        // The '#' tail is printed only alongside a recognized dial prefix; for an unrecognized
        // operator the PIN stands alone, matching BuildDialCodeStatic, which then encodes the bare
        // PIN in the QR.
        var dialTail = dialPrefix.Length > 0 ? "#" : "";
        // The size is chosen before any PIN TextBlock exists because NarrowPinSize measures the
        // three strings directly; the same size and ratio are applied below so the rendered row
        // matches the measured one.
        var pinSize = NarrowPinSize(dialPrefix, card.PIN, dialTail, content);
        var pinRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0, 4, 0, 4),
        };
        if (dialPrefix.Length > 0)
        {
            // Prefix and tail use pinSize times SmallPinRatio; at the starting size 26 that gives
            // 18, the same proportion the wide layout uses with its fixed 26 and 18.
            pinRow.Children.Add(PinPart(dialPrefix, pinSize * SmallPinRatio, FontWeights.Normal, mutedBrush));
        }
        // The PIN part is always added, in bold black at the full fitted size, even when there is
        // no prefix.
        pinRow.Children.Add(PinPart(card.PIN, pinSize, FontWeights.Bold, Brushes.Black));
        if (dialTail.Length > 0)
        {
            pinRow.Children.Add(PinPart(dialTail, pinSize * SmallPinRatio, FontWeights.Normal, mutedBrush));
        }
        stack.Children.Add(pinRow);

        // The time is read when the receipt is built, that is when the print job's Send callback
        // runs, not when the card was sold.
        var timeNow = DateTime.Now;
        // hh is the 12-hour clock, so the suffix carries the half of the day: 13:05 prints as
        // 01:05 with the evening word, 00:30 as 12:30 with the morning word.
        var timePeriod = timeNow.Hour >= 12 ? "مساءً" : "صباحاً";
        stack.Children.Add(new TextBlock
        {
            Text = $"{timeNow:yyyy/MM/dd} {timeNow:hh:mm} {timePeriod}",
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            Foreground = mutedBrush,
            Margin = new Thickness(0, 4, 0, 2),
        });
        // The larger bottom margin of 7 leaves a little blank paper after the last line.
        stack.Children.Add(new TextBlock
        {
            Text = "شكراً لزيارتكم",
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Foreground = mutedBrush,
            FontFamily = TextFont,
            Margin = new Thickness(0, 2, 0, 7),
        });

        root.Children.Add(stack);
        // The Grid is never placed in a window, so layout is run by hand: the first Measure with
        // unbounded height yields the natural content height at paper width.
        root.Measure(new Size(paper, double.PositiveInfinity));
        var height = root.DesiredSize.Height;
        // Pinning Height and measuring and arranging again at exactly that size hands the print
        // target a finished element of paper width by content height; UpdateLayout flushes any
        // pending layout work before returning.
        root.Height = height;
        root.Measure(new Size(paper, height));
        root.Arrange(new Rect(0, 0, paper, height));
        root.UpdateLayout();
        return root;
    }

    /// <summary>
    /// Steps the PIN size down by 0.5 from 26 (floor 9) until the
    /// prefix + PIN + '#' sum fits the measured content width; prefix and
    /// tail keep SmallPinRatio.
    /// </summary>
    private static double NarrowPinSize(string prefix, string pin, string tail, double width)
    {
        // Worked bound: from 26 in 0.5 steps the loop runs at most 34 times and stops at 9 even if
        // the row is still wider than width; a row that first fits at 24 makes four passes and
        // returns 24.
        var size = 26.0;
        // The PIN is measured bold and the prefix and tail with no weight given, mirroring
        // PinPart, which renders the PIN Bold and the two small parts Normal.
        while (size > 9 &&
               pos_app.Shared.Helpers.Printing.Theme.ThermalComponents.NaturalWidth(prefix, size * SmallPinRatio, null, PinFont) +
               pos_app.Shared.Helpers.Printing.Theme.ThermalComponents.NaturalWidth(pin, size, FontWeights.Bold, PinFont) +
               pos_app.Shared.Helpers.Printing.Theme.ThermalComponents.NaturalWidth(tail, size * SmallPinRatio, null, PinFont) > width)
        {
            // Each step shrinks PIN, prefix and tail together because the small parts are always
            // measured at size times SmallPinRatio.
            size -= 0.5;
        }
        return size;
    }

    /// <summary>
    /// قطعة من الرقم السرى (LTR Consolas) — وزن موروث من الأصل، لون وفق الأصل.
    /// </summary>
    private static TextBlock PinPart(string text, double size, FontWeight weight, Brush color)
        => new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            FontFamily = PinFont,
            Foreground = color,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

    /// <summary>
    /// نص هيدر الكرت الضيق: اسم الشركة فقط لطباعة النافذة، والمنظومة
    /// + الشركة للطباعة التلقائية. من قاعدة الشركات فقط. يعود فارغاً عند الفشل.
    /// </summary>
    private static string NarrowHeader(bool branded)
    {
        // Any failure, from the service provider or the database, is swallowed and yields an empty
        // header, which NarrowCardReceipt then omits.
        try
        {
            // A fresh DI scope per call gives a short-lived AppDbContext disposed when the try
            // block ends; AsNoTracking keeps the read from attaching the settings row to the
            // context.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var company = db.CompanySettings
                .AsNoTracking()
                .FirstOrDefault()?.CompanyName?.Trim();
            // Unbranded callers get just the trimmed name, or an empty string when there is no
            // settings row or no name.
            if (!branded)
            {
                return company ?? "";
            }
            if (string.IsNullOrWhiteSpace(company))
            {
                return "منظومة المنارة";
            }
            // Branded examples: no name gives the fixed system title alone; a name already
            // starting with that title is kept as is; any other name, say X, becomes the title
            // followed by (X).
            return company.StartsWith("منظومة المنارة")
                ? company
                : $"منظومة المنارة ({company})";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Callback بعد الطباعة
    /// </summary>
    public Func<Task>? OnPrinted { get; set; }

    /// <summary>
    /// حجم البادئة واللاحقة كنسبة من حجم الرقم (18 من 26) — من الأصل.
    /// </summary>
    private const double SmallPinRatio = 18.0 / 26.0;

    // Constructor فارغ ل XAML designer
    [Obsolete("XAML self-test only")]
    public CardPrintDialog()
    {
        // This path leaves _cardInfo unset, so it only supports showing the designer markup.
        InitializeComponent();
    }

    // Constructor مع بيانات الكرت
    public CardPrintDialog(SoldCardInfo cardInfo, int currentIndex = 0, int totalCards = 1)
    {
        // InitializeComponent must run first so the named XAML elements exist before they are
        // filled.
        InitializeComponent();

        _cardInfo = cardInfo;

        // عرض البيانات
        CompanyText.Text = cardInfo.CompanyName;
        // Shown truncated to an integer, the same as on the printed receipts.
        ValueText.Text = ((int)cardInfo.Value).ToString();

        // عرض رقم الكرت إن كان هناك أكثر من كرت
        if (totalCards > 1)
        {
            // currentIndex is zero-based: index 0 of 3 cards displays as card 1 of 3. With a
            // single card the counter keeps its XAML visibility.
            CardCountText.Text = $"الكرت {currentIndex + 1} من {totalCards}";
            CardCountText.Visibility = Visibility.Visible;
        }
    }

    #region Event Handlers

    /// <summary>
    /// Shared failure text for the automatic batch path; internal, so it is visible across the
    /// assembly.
    /// </summary>
    internal const string PrintFailedMessage =
        "لم تُطبع أرقام الكروت — أعد الطباعة من \"آخر الكروت\"";

    /// <summary>
    /// One print at a time (guards against a double-clicked button starting
    /// two concurrent printouts).
    /// </summary>
    private bool _printing;

    /// <summary>
    /// زر الطباعة
    /// </summary>
    private async void OnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void on the UI thread, so a second click arriving while the first
        // awaits the print sees the flag and returns at once.
        if (_printing)
        {
            return;
        }
        _printing = true;
        try
        {
            // A card without a PIN is refused before any print job is created; the finally block
            // still clears the flag.
            if (string.IsNullOrEmpty(_cardInfo.PIN))
            {
                DialogHelper.ShowError("خطأ: رقم PIN غير متوفر!\n\nيرجى التواصل مع الدعم الفني.", "خطأ");
                return;
            }

            // This local is what the receipt lambda captures and prints.
            var card = _cardInfo;

            // A single card is a real consumer
            // receipt — the print routes through PrintDoor so the pump
            // announces it; "تمت الطباعة" stays gated on the output's own
            // acknowledgement.
            // test seam: replaces only the spooler write, same contract as
            // before (OnPrinted fires on success, a thrown exception shows
            // the error dialog)
            bool printed;
            // Real path: print through PrintDoor, then let Announce turn the PrintResult into the
            // printed flag under the manual print context.
            if (PrintOverrideForTest == null)
            {
                // The lambda defers building the receipt until PrintDoor's Send callback calls it,
                // so the layout and its timestamp are created at print time.
                var result = await PrintCardAsync(
                    card, () => CreateCardThermalReceipt(card));
                printed = PrintDoor.Announce(
                    result, PrintContext.Manual, null, null);
            }
            else
            {
                // The override's boolean stands in for both the spooler write and the
                // announcement.
                printed = PrintOverrideForTest(card);
            }

            // صوت النجاح للطباعة الحقيقية فقط (لا مع بديل الاختبار).
            if (printed && PrintOverrideForTest == null)
                pos_app.Shared.Services.SoundManager.PlaySuccess();

            // OnPrinted is awaited only after a confirmed print; a null callback awaits a
            // completed task instead, and an exception thrown by the callback lands in the catch
            // below and shows the print-error dialog.
            if (printed)
            {
                // الطباعة OK → إبلاغ المستدعي
                await (OnPrinted?.Invoke() ?? Task.CompletedTask);
            }
        }
        catch (Exception ex)
        {
            // Errors from PrintDoor, Announce or OnPrinted all end here with their message;
            // nothing is rethrown out of the async void handler.
            DialogHelper.ShowError($"خطأ في الطباعة:\n{ex.Message}", "خطأ");
        }
        finally
        {
            // Cleared on every exit, including the missing-PIN return and the error path, so the
            // button responds again.
            _printing = false;
        }
    }

    /// <summary>
    /// طباعة كرت واحد عبر PrintDoor — الورقة تُبنى داخل الـcallback.
    /// </summary>
    private static Task<pos_app.Shared.Helpers.PrintResult> PrintCardAsync(
        SoldCardInfo card, Func<UIElement> build)
    {
        // The same name labels both the job in PrintDoor and the page sent to the target.
        var documentName = "كرت شحن - " + card.CompanyName;
        // build() runs only when PrintDoor invokes Send with a target; the job carries the
        // CardThermal printer rule.
        return pos_app.Shared.Helpers.PrintDoor.PrintAsync(new pos_app.Shared.Helpers.PrintJob
        {
            DocumentName = documentName,
            Rule = pos_app.Shared.Helpers.PrinterRule.CardThermal,
            Send = target => target.Page(build(), documentName),
        });
    }

    #region RAW ESC/POS Printing - طباعة مباشرة للطابعة الحرارية!

    /// <summary>
    /// الطباعة على الطابعة الحرارية
    /// </summary>
    private bool TryPrintDirectToThermal(SoldCardInfo cardInfo)
    {
        // Any exception, from settings, receipt text or the raw send, is reported as false rather
        // than thrown.
        try
        {
            // الحصول على الطابعة الحرارية من الإعدادات
            string? thermalPrinter = FindThermalPrinter();

            if (string.IsNullOrEmpty(thermalPrinter))
            {
                return false; // لا توجد طابعة حرارية
            }

            // بناء التذكرة
            var receiptText = BuildTextReceipt(cardInfo);

            // إرسال للطابعة
            if (RawPrinterHelper.SendStringToPrinter(thermalPrinter, receiptText))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// إيجاد الطابعة الحرارية
    /// </summary>
    private string? FindThermalPrinter()
    {
        try
        {
            // قراءة من إعدادات الطباعة
            var settings = SettingsService.Load();
            // Precedence: the thermal printer setting, else the default printer setting, else the
            // fixed name below.
            string? configuredPrinter = !string.IsNullOrEmpty(settings.Print.ThermalPrinter)
                ? settings.Print.ThermalPrinter
                : settings.Print.DefaultPrinter;

            // إذا لم تكن محددة، استخدم الافتراضية
            if (string.IsNullOrEmpty(configuredPrinter))
            {
                // A fixed model name is used when neither setting is filled, and the same name is
                // returned when loading settings throws, so callers receive a non-empty printer
                // name in every case.
                configuredPrinter = "XP-80C"; // الطابعة الحرارية الافتراضية
            }

            return configuredPrinter;
        }
        catch (Exception)
        {
            return "XP-80C"; // fallback
        }
    }

    /// <summary>
    /// بناء تذكرة نصية لطباعة ESC/POS المباشرة
    /// </summary>
    private string BuildTextReceipt(SoldCardInfo cardInfo)
    {
        // The receipt is one string of text interleaved with ESC/POS control sequences, later
        // handed whole to RawPrinterHelper.SendStringToPrinter.
        var sb = new StringBuilder();

        // أوامر ESC/POS
        var ESC = "\x1B";  // Escape

        // قراءة بيانات المحل من الإعدادات
        var settings = SettingsService.Load();
        // The store name comes from print settings, not from the CompanySettings table the graphic
        // receipts read.
        var storeName = settings.Print.StoreName;

        // الوقت
        var now = DateTime.Now;
        var period = now.Hour >= 12 ? "مساءً" : "صباحاً";
        var time = now.ToString("hh:mm");
        // Same 12-hour time with a morning or evening word as the graphic receipts.
        var dateTimeStr = $"{now:yyyy/MM/dd} {time} {period}";

        // Initialize printer
        sb.Append($"{ESC}@");  // Reset

        // ========== HEADER ==========
        // خط عريض مع ارتفاع مزدوج
        sb.Append($"{ESC}!{(char)(0x10 | 0x20)}");  // Double width + height
        // Each ESC ! sequence sets the print mode for every following character until the next
        // one, so the order of the Append calls decides which lines print enlarged; this header
        // block prints in the mode set just above.
        sb.AppendLine("========================");
        sb.AppendLine();
        sb.AppendLine("  " + storeName);
        sb.AppendLine();
        sb.AppendLine("========================");

        // ========== شركة + قيمة ==========
        sb.Append($"{ESC}!{(char)0x00}");  // خط عادي
        sb.AppendLine();

        // شركة - خط كبير
        sb.Append($"{ESC}!{(char)0x10}");  // Double height
        // Company, value and date all print in the double-height mode set just before; the value
        // is truncated to an integer as elsewhere.
        sb.AppendLine($"الشركة : {cardInfo.CompanyName}");
        sb.AppendLine();
        sb.AppendLine($"القيمة : {(int)cardInfo.Value} د.ل");
        sb.AppendLine();
        sb.AppendLine($"التاريخ : {dateTimeStr}");

        // ========== PIN خط كبير ==========
        sb.Append($"{ESC}!{(char)0x00}");  // خط عادي
        sb.AppendLine();
        sb.Append($"{ESC}!{(char)(0x10 | 0x20)}");  // Double width + height
        // This rule and the PIN lines below print in the enlarged mode set on the previous line.
        sb.AppendLine("********************");  // خط فاصل قصير
        sb.AppendLine();
        sb.AppendLine(" رقم كرت التعبئة");
        sb.AppendLine();
        
        // PIN max size - كرت خدمة
        var pin = cardInfo.PIN ?? "";
        // A null PIN was turned into an empty string above, so this line then holds only the two
        // leading spaces.
        sb.AppendLine($"  {pin}");  // مسافة صغيرة للمظهر
        sb.AppendLine();

        // Closing rule is still in the enlarged mode, so it matches the width of the opening one.
        sb.AppendLine("********************");

        // ========== السعر ==========
        sb.Append($"{ESC}!{(char)0x00}");  // خط عادي
        sb.AppendLine();

        sb.Append($"{ESC}!{(char)0x10}");  // Double height
        // N2 gives two decimals with group separators in the current culture, for example 1234.5
        // becomes 1,234.50.
        sb.AppendLine($"سعر البيع : {cardInfo.SalePrice:N2} د.ل");
        sb.Append($"{ESC}!{(char)0x00}");  // خط عادي
        sb.AppendLine();

        sb.AppendLine("--------------------------------");

        // ========== FOOTER ==========
        sb.AppendLine("     شكراً لتعاملكم معنا");
        sb.AppendLine("--------------------------------");
        // The empty lines feed blank paper past the last rule before the end of the text.
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine(); // مساحة قطع إضافية

        return sb.ToString();
    }

    #endregion

    #region طباعة تلقائية للكروت
    /// <summary>
    /// طباعة الكروت تلقائياً (بدون نافذة حوار)
    /// </summary>
    public static void AutoPrintCards(List<SoldCardInfo> cards, string? invoiceNumber = null)
    {
        // Null or empty lists return without starting the async work, so no sound or message is
        // produced.
        if (cards == null || cards.Count == 0)
        {
            return;
        }
        // fire-and-forget: الإعلان عن الفشل يتم داخل المسار المنتظر
        _ = AutoPrintCardsAsync(cards, invoiceNumber);
    }

    /// <summary>
    /// Prints each card in list order, one awaited job at a time, keeping a single failure counter
    /// for the whole batch.
    /// </summary>
    private static async Task AutoPrintCardsAsync(
        List<SoldCardInfo> cards, string? invoiceNumber)
    {
        var failed = 0;
        // A card's failure never stops the loop: a missing PIN, a false print result and any
        // exception each add one to failed and the next card is tried.
        foreach (var card in cards)
        {
            try
            {
                if (string.IsNullOrEmpty(card.PIN))
                {
                    failed++;
                    continue;
                }

                // The cards of a completed bill are
                // real consumer receipts — routed through PrintDoor (pump).
                // test seam replaces only the spooler write (contract kept)
                bool printed;
                if (PrintOverrideForTest != null)
                {
                    printed = PrintOverrideForTest(card);
                }
                else
                {
                    // The automatic path builds the branded receipt and reads result.Printed
                    // directly, while the dialog path passes the result through Announce.
                    var result = await PrintCardAsync(
                        card, () => CreateReceiptStatic(card));
                    printed = result.Printed;
                }

                if (!printed)
                {
                    failed++;
                }
            }
            catch (Exception)
            {
                // Exceptions are counted, not rethrown, because nothing awaits this task.
                failed++;
            }
        }

        // Only a fully successful batch plays the success sound.
        if (failed == 0)
        {
            // C2-a: full success → "sell" chime (PIN reached the output).
            SoundManager.PlaySuccess();
            return;
        }

        // C2-b: partial/total failure — the completed sale is persistent and
        // the cards can be re-printed from the cards report; the failure is
        // announced with a warning sound and a message naming the count.
        SoundManager.PlayWarning();
        // Example with an invoice number and 1 of 3 cards failed: the sale label, a dash,
        // PrintFailedMessage, then (1 من 3 لم تُطبع), then the note that the sale is saved; when
        // every card failed the count part is left out. The cards-report target is passed to
        // ShowPrintFailure.
        DialogHelper.ShowPrintFailure(
            PrintFailureBarViewModel.Sales.ReportCards,
            (string.IsNullOrEmpty(invoiceNumber) ? "" :
             $"{pos_app.Shared.Helpers.PrintDoor.SaleLabel(invoiceNumber)} — ") +
            PrintFailedMessage +
            (failed < cards.Count
                ? $" ({failed} من {cards.Count} لم تُطبع)"
                : "") +
            ". البيع محفوظ — لا تُعد الدفع.");
    }

    /// <summary>
    /// إنشاء إيصال الكرت (ثابت للاستخدام من الداخل). على الورق الضيق يُبنى
    /// عبر NarrowCardReceipt.
    /// </summary>
    private static Grid CreateReceiptStatic(SoldCardInfo cardInfo)
    {
        // On narrow paper the branded narrow layout is used; the fixed-width layout below applies
        // only to wider paper.
        if (pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.IsNarrow)
        {
            return NarrowCardReceipt(cardInfo, brandedHeader: true);
        }
        // إيصال الكرت بنفس مقاس الورق والتباعدات.
        const double w = 302;
        // The wide layout has a fixed 302-unit width used for every measure and arrange below.
        var receipt = new Grid
        {
            Width = w,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft
        };

        var stack = new StackPanel
        {
            Margin = new Thickness(4, 5, 4, 5)
        };

        // ========== الهيدر: المنظومة + اسم الشركة فقط ==========
        // (العنوان العام والعنوان الثانوي محذوفان)
        try
        {
            // Header failures fall into the empty catch, so the receipt prints without a header
            // rather than not at all.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var company = db.CompanySettings.AsNoTracking().FirstOrDefault();
            var companyName = company?.CompanyName?.Trim();
            // Same branding rule as NarrowHeader with branded set to true.
            var branded = string.IsNullOrWhiteSpace(companyName)
                ? "منظومة المنارة"
                : (companyName.StartsWith("منظومة المنارة")
                    ? companyName
                    : $"منظومة المنارة ({companyName})");

            stack.Children.Add(new TextBlock
            {
                Text = branded,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI, Tahoma, Arial"),
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Black),
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
        catch { }

        var timeNow = DateTime.Now;
        var timePeriod = timeNow.Hour >= 12 ? "مساءً" : "صباحاً";
        var currentTimeDisplay = $"{timeNow:yyyy/MM/dd} {timeNow:hh:mm} {timePeriod}";

        // ========== بيانات الكرت: قيمة + شركة | QR ==========
        var qr = CreateQrStatic(BuildDialCodeStatic(cardInfo.CompanyCode, cardInfo.PIN), pixelSize: 80);
        var simpleName = GetSimpleNameStatic(cardInfo.CompanyCode);

        // Two columns: the value text takes the remaining width, and the fixed 85-unit column
        // holds the 80-unit QR image.
        var dataRow = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        dataRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dataRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });

        var valueLabel = new TextBlock
        {
            Text = $"{(int)cardInfo.Value} {simpleName}",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valueLabel, 0);
        dataRow.Children.Add(valueLabel);

        // Without a QR the value stays alone in the first column while the second column still
        // reserves its 85 units.
        if (qr != null)
        {
            qr.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(qr, 1);
            dataRow.Children.Add(qr);
        }
        stack.Children.Add(dataRow);

        // ========== فاصل ==========
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
            Margin = new Thickness(0, 5, 0, 5)
        });

        // ========== الرقم السري: بادئة رمادية صغيرة + PIN أسود جريء + # ==========
        var dialPrefix = GetDialPrefixStatic(cardInfo.CompanyCode);

        // The PIN row flips to LeftToRight so prefix, PIN and '#' read in dialing order inside the
        // RightToLeft receipt.
        var pinContainer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight, // LTR للأرقام
            Margin = new Thickness(0, 4, 0, 4)
        };

        // البادئة (صغير - شبه رمادي)
        if (!string.IsNullOrEmpty(dialPrefix))
        {
            // Fixed 18-unit prefix against the 26-unit PIN; on this wider paper the PIN is not
            // fitted to the width.
            pinContainer.Children.Add(new TextBlock
            {
                Text = dialPrefix,
                FontSize = 18,
                FontFamily = new FontFamily("Consolas, Courier New"),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 1)
            });
        }

        // الرقم السري (أسود جريء مركزي)
        var pinLabel = new TextBlock
        {
            Text = cardInfo.PIN,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas, Courier New"),
            Foreground = new SolidColorBrush(Colors.Black)
        };
        pinContainer.Children.Add(pinLabel);

        // اللاحقة (صغير - شبه رمادي)
        if (!string.IsNullOrEmpty(dialPrefix))
        {
            // The tail reuses the prefix test because '#' only accompanies a prefix; its right
            // margin of 24 widens the centered row on the right, moving the visible text 12 units
            // left.
            pinContainer.Children.Add(new TextBlock
            {
                Text = "#",
                FontSize = 18,
                FontFamily = new FontFamily("Consolas, Courier New"),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 24, 1)
            });
        }

        stack.Children.Add(pinContainer);

        // ========== مساحة صغيرة ==========
        stack.Children.Add(new Border { Height = 5 });

        // ========== الوقت ==========
        stack.Children.Add(new TextBlock
        {
            Text = currentTimeDisplay,
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 120, 120)),
            Margin = new Thickness(0, 2, 0, 2)
        });

        // ========== Footer ==========
        stack.Children.Add(new TextBlock
        {
            Text = "شكراً لزيارتكم",
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
            FontFamily = new FontFamily("Segoe UI, Tahoma, Arial"),
            Margin = new Thickness(0, 2, 0, 2)
        });

        // مساحة قطع إضافية
        stack.Children.Add(new Border { Height = 5 });

        receipt.Children.Add(stack);

        // حساب الارتفاع ديناميكياً
        stack.Measure(new Size(w, double.PositiveInfinity));
        // Height is the stack's natural height plus 15 units; the outer Grid is then fixed to it
        // and laid out by hand because it is never shown in a window.
        var height = stack.DesiredSize.Height + 15;
        receipt.Height = height;
        receipt.Measure(new Size(w, height));
        receipt.Arrange(new Rect(0, 0, w, height));
        receipt.UpdateLayout();

        return receipt;
    }

    /// <summary>
    /// بناء كود الاتصال (static)
    /// </summary>
    private static string BuildDialCodeStatic(string companyCode, string pin)
    {
        // An empty company code gives the bare PIN, so the QR then encodes the PIN text alone.
        if (string.IsNullOrEmpty(companyCode))
            return pin;

        // Each branch accepts an exact Latin code, an exact Arabic name or any code containing the
        // Arabic stem; Arabic letters have no case, so ToLower leaves them unchanged.
        var lower = companyCode.ToLower();
        // Example: a code of the first group with PIN 1234 gives tel:*120*1234#, a URI in the
        // standard tel: dialing scheme.
        if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
            return $"tel:*120*{pin}#";
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
            return $"tel:*112*{pin}#";

        // Any other operator, including the third group that GetSimpleNameStatic recognizes, gets
        // the bare PIN.
        return pin;
    }

    /// <summary>
    /// إنشاء صورة QR لكود الاتصال (static) — للقراءة بكاميرا الهاتف.
    /// </summary>
    private static Image? CreateQrStatic(string data, int pixelSize)
    {
        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);

            // GetGraphic(5) draws each QR module as 5 pixels; the Image's Width and Height then
            // scale that bitmap to pixelSize.
            var qrBytes = qrCode.GetGraphic(5);

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new System.IO.MemoryStream(qrBytes);
            // OnLoad decodes the whole stream during EndInit, so the bitmap no longer depends on
            // the MemoryStream afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();

            return new Image
            {
                Source = bitmap,
                Width = pixelSize,
                Height = pixelSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 5)
            };
        }
        catch
        {
            // Any failure yields null, which both callers check before adding the image.
            return null;
        }
    }

    /// <summary>
    /// بادئة الاتصال حسب الشركة (static)
    /// </summary>
    private static string GetDialPrefixStatic(string companyCode)
    {
        // Prefix matching mirrors BuildDialCodeStatic branch for branch, so the printed prefix and
        // '#' agree with the text encoded in the QR.
        if (string.IsNullOrEmpty(companyCode))
            return "";

        var lower = companyCode.ToLower();
        if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
            return "*120*";
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
            return "*112*";

        // Unrecognized and third-group codes get no prefix, which also suppresses the '#' tail in
        // every layout.
        return "";
    }

    /// <summary>
    /// اسم الشركة البسيط (static)
    /// </summary>
    private static string GetSimpleNameStatic(string companyCode)
    {
        if (string.IsNullOrEmpty(companyCode))
            return "";

        var lower = companyCode.ToLower();
        // Here the second group is tested first, the reverse of the dial-code functions; a code
        // containing both stems therefore gets this short name.
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
            return "مدار";
        if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
            return "ليبيانا";
        // The third group has a short name but no dial prefix.
        if (lower == "ltt" || lower == "ليبيا للاتصالات" || lower.Contains("ltt"))
            return "LTT";

        // Unknown codes fall back to the raw company code, so the value line still names the
        // operator.
        return companyCode;
    }
    #endregion
    #region Event Handlers
    private void OnClose_Click(object sender, RoutedEventArgs e)
    {
        SafeClose(true);
    }

    /// <summary>
    /// Esc يغلق نافذة الطباعة (نفس مسار زر «إغلاق» — single close path).
    /// </summary>
    protected override void OnEscapePressed()
    {
        SafeClose(true);
    }

    /// <summary>
    /// Swallow the shell's close-on-background-click: this dialog closes only
    /// through Esc or the explicit close button.
    /// </summary>
    protected override void OnBackgroundClick()
    {
        // background-click close swallowed on this dialog (see xmldoc)
    }
    #endregion
    #endregion

    #region Private Methods

    /// <summary>
    /// إنشاء السند الحراري للكرت
    /// </summary>
    private Grid CreateCardThermalReceipt(SoldCardInfo cardInfo)
    {
        // على الورق الضيق: نفس تخطيط NarrowCardReceipt بدون هيدر المنظومة.
        if (pos_app.Shared.Helpers.Printing.Theme.ThermalPaper.IsNarrow)
        {
            // The dialog path uses the narrow layout without the system title, so its header shows
            // only the company name.
            return NarrowCardReceipt(cardInfo, brandedHeader: false);
        }

        const double w = 302;
        var receipt = new Grid
        {
            Width = w,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft
        };

        var stack = new StackPanel
        {
            Margin = new Thickness(4, 5, 4, 5)
        };

        // ========== الهيدر ==========
        try
        {
            // Unlike the static layout, the name is neither trimmed nor branded, and an empty name
            // adds no header line.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var company = db.CompanySettings.AsNoTracking().FirstOrDefault();
            var companyName = company?.CompanyName;

            if (!string.IsNullOrWhiteSpace(companyName))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = companyName,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI, Tahoma, Arial"),
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.Black),
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
        }
        catch { }

        var timeNow = DateTime.Now;
        var timePeriod = timeNow.Hour >= 12 ? "مساءً" : "صباحاً";
        var currentTimeDisplay = $"{timeNow:yyyy/MM/dd} {timeNow:hh:mm} {timePeriod}";

        // ========== بيانات الكرت ==========
        // QR لكود الاتصال + القيمة
        string dialCode = BuildDialCode(cardInfo.CompanyCode, cardInfo.PIN);
        // These instance helpers produce the same results as their static counterparts case for
        // case.
        var qrImage = CreateQrCodeImage(dialCode, 80);
        var simpleName = GetSimpleCompanyName(cardInfo.CompanyCode);

        // صف: قيمة | QR (الرقم السري فى صف مستقل تحته)
        var dataRow = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        dataRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dataRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });

        var valueLabel = new TextBlock
        {
            Text = $"{(int)cardInfo.Value} {simpleName}",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valueLabel, 0);
        dataRow.Children.Add(valueLabel);

        if (qrImage != null)
        {
            qrImage.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(qrImage, 1);
            dataRow.Children.Add(qrImage);
        }
        stack.Children.Add(dataRow);

        // ========== فاصل ==========
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
            Margin = new Thickness(0, 5, 0, 5)
        });

        // The prefix still comes from the static helper.
        var dialPrefix = GetDialPrefixStatic(cardInfo.CompanyCode);

        var pinContainer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0, 4, 0, 4)
        };

        if (!string.IsNullOrEmpty(dialPrefix))
        {
            pinContainer.Children.Add(new TextBlock
            {
                Text = dialPrefix,
                FontSize = 18,
                FontFamily = new FontFamily("Consolas, Courier New"),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 1)
            });
        }

        pinContainer.Children.Add(new TextBlock
        {
            Text = cardInfo.PIN,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas, Courier New"),
            Foreground = new SolidColorBrush(Colors.Black)
        });

        if (!string.IsNullOrEmpty(dialPrefix))
        {
            pinContainer.Children.Add(new TextBlock
            {
                Text = "#",
                FontSize = 18,
                FontFamily = new FontFamily("Consolas, Courier New"),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 24, 1)
            });
        }

        stack.Children.Add(pinContainer);
        stack.Children.Add(new Border { Height = 5 });

        // ========== الوقت ==========
        stack.Children.Add(CreateText(currentTimeDisplay, 10, false, TextAlignment.Center, 
            System.Windows.Media.Color.FromRgb(120, 120, 120)));

        // CreateText also sets wrapping, a 2-unit vertical margin and the Segoe fallback family,
        // so these lines match the explicit TextBlocks of the static layout.
        stack.Children.Add(CreateText("شكراً لزيارتكم", 11, false, TextAlignment.Center, 
            System.Windows.Media.Color.FromRgb(100, 100, 100)));
        stack.Children.Add(new Border { Height = 5 });

        receipt.Children.Add(stack);

        // حساب الارتفاع ديناميكياً
        stack.Measure(new Size(w, double.PositiveInfinity));
        // Same 15-unit allowance and manual layout passes as the static wide receipt.
        var height = stack.DesiredSize.Height + 15;
        receipt.Height = height;
        receipt.Measure(new Size(w, height));
        receipt.Arrange(new Rect(0, 0, w, height));
        receipt.UpdateLayout();

        return receipt;
    }

    /// <summary>
    /// بناء كود الاتصال المفعّل مع PIN
    /// </summary>
    private string BuildDialCode(string companyCode, string pin)
    {
        // Same matching and output as BuildDialCodeStatic.
        if (string.IsNullOrEmpty(companyCode))
            return pin; // إذا لم توجد شركة، استخدم PIN فقط
        
        // بناء كود الاتصال بناء على الشركة
        var lower = companyCode.ToLower();
        
        // ليبيانا: 120
        if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
        {
            return $"tel:*120*{pin}#";
        }
        
        // المدار: 112
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
        {
            return $"tel:*112*{pin}#";
        }
        
        // LTT لا يستخدم كود اتصال
        return pin;
    }
    
    /// <summary>
    /// إنشاء صورة QR من نص — لقراءة الكاميرا
    /// </summary>
    private Image? CreateQrCodeImage(string data, int pixelSize = 150)
    {
        try
        {
            // The default size is 150, but the receipt passes 80; the Image scales the
            // 5-pixel-per-module bitmap to that size.
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);

            // حساب الـ scale بناء على الحجم المطلوب
            // الحجم الأصلي ~25 بكسل، نحتاج scale = 5-6 للوصول لـ 150
            var qrBytes = qrCode.GetGraphic(5);
            
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new System.IO.MemoryStream(qrBytes);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            var image = new Image
            {
                Source = bitmap,
                Width = pixelSize,
                Height = pixelSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 5)
            };
            
            return image;
        }
        catch (Exception)
        {
            // Any QRCoder or imaging error yields null, which the receipt checks before adding the
            // image.
            return null;
        }
    }

    /// <summary>
    /// إنشاء شعار بسيط للشركة (بدل الصور الضخمة)
    /// </summary>
    private FrameworkElement? CreateSimpleCompanyLogo(string companyCode)
    {
        // Returns null for an empty or unrecognized code, so callers must handle a missing logo.
        if (string.IsNullOrEmpty(companyCode))
            return null;

        // ألوان وأشكال بسيطة حسب الشركة
        Color color1, color2;
        string symbol;

        // The second group is tested first here, the same order as GetSimpleNameStatic.
        var lower = companyCode.ToLower();
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
        {
            color1 = System.Windows.Media.Color.FromRgb(34, 197, 94);
            color2 = System.Windows.Media.Color.FromRgb(22, 163, 74);
            symbol = "م";
        }
        else if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
        {
            color1 = System.Windows.Media.Color.FromRgb(139, 92, 246);
            color2 = System.Windows.Media.Color.FromRgb(124, 58, 237);
            symbol = "ل";
        }
        else if (lower == "ltt" || lower == "ليبيا للاتصالات" || lower.Contains("ltt"))
        {
            color1 = System.Windows.Media.Color.FromRgb(14, 165, 233);
            color2 = System.Windows.Media.Color.FromRgb(2, 132, 199);
            symbol = "LTT";
        }
        else
        {
            return null;
        }

        // شعار دائري بسيط
        var grid = new Grid { Width = 36, Height = 36 };

        // الخلفية الدائرية
        var circle = new System.Windows.Shapes.Ellipse
        {
            Width = 36,
            Height = 36,
            Fill = new LinearGradientBrush(color1, color2, 45)
        };
        // The 36-unit circle is filled with a two-stop gradient at 45 degrees from the operator's
        // first colour to its second.
        grid.Children.Add(circle);

        // الرمز في المنتصف
        var symbolText = new TextBlock
        {
            Text = symbol,
            FontSize = symbol.Length > 1 ? 12 : 18,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI, Arial"),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Multi-letter symbols drop to 12 points to fit inside the 36-unit circle; single letters
        // use 18.
        grid.Children.Add(symbolText);

        return grid;
    }
    
    /// <summary>
    /// اسم بسيط للشركة للطباعة
    /// </summary>
    private string GetSimpleCompanyName(string companyCode)
    {
        if (string.IsNullOrEmpty(companyCode))
            return "";
        
        var lower = companyCode.ToLower();
        if (lower == "almadar" || lower == "المدار" || lower.Contains("مدار"))
            return "مدار";
        if (lower == "libyana" || lower == "ليبيانا" || lower.Contains("ليبيانا"))
            return "ليبيانا";
        if (lower == "ltt" || lower == "ليبيا للاتصالات" || lower.Contains("ltt"))
            return "LTT";
        
        return companyCode;
    }

    /// <summary>
    /// Adds a grey banner with the name, then address and phones when present; nothing is added
    /// without a settings row or name, and any error is swallowed.
    /// </summary>
    private void AddCompanyHeader(StackPanel parent)
    {
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var company = db.CompanySettings.FirstOrDefault();

            // The banner's negative margins of 15 extend it past the parent's left, top and right
            // edges.
            if (company != null && !string.IsNullOrWhiteSpace(company.CompanyName))
            {
                // خلفية رمادية فاتحة للهيدر
                var headerBorder = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(-15, -15, -15, 0),
                    CornerRadius = new CornerRadius(0)
                };

                var headerStack = new StackPanel();

                // الاسم
                headerStack.Children.Add(CreateText(company.CompanyName, 22, true, TextAlignment.Center));

                // العنوان
                if (!string.IsNullOrWhiteSpace(company.Address))
                {
                    headerStack.Children.Add(CreateText(company.Address, 12, false, TextAlignment.Center, 
                        System.Windows.Media.Color.FromRgb(90, 90, 90)));
                }

                // الهاتف
                if (!string.IsNullOrWhiteSpace(company.Phones))
                {
                    headerStack.Children.Add(CreateText($"هاتف: {company.Phones}", 12, false, TextAlignment.Center,
                        System.Windows.Media.Color.FromRgb(90, 90, 90)));
                }

                headerBorder.Child = headerStack;
                parent.Children.Add(headerBorder);
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds one label and value row: the label in a fixed 100-unit column, the value centered in
    /// the rest; alternateColor picks the darker of two near-white backgrounds for striping.
    /// </summary>
    private Border CreateInfoRow(string label, string value, bool alternateColor)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(alternateColor
                ? System.Windows.Media.Color.FromRgb(245, 245, 245)
                : System.Windows.Media.Color.FromRgb(252, 252, 252)),
            Padding = new Thickness(10, 10, 10, 10),
            Margin = new Thickness(0)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // التسمية
        var labelText = CreateText(label, 14, true, TextAlignment.Right,
            System.Windows.Media.Color.FromRgb(80, 80, 80));
        labelText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        // القيمة - توسيط عمودي وأفقي
        var valueText = CreateText(value, 16, true, TextAlignment.Center);
        valueText.VerticalAlignment = VerticalAlignment.Center;
        valueText.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Defaults give right-aligned black text; a null color becomes black through the ?? fallback.
    /// </summary>
    private TextBlock CreateText(string text, double fontSize, bool bold,
        TextAlignment align = TextAlignment.Right,
        System.Windows.Media.Color? color = null)
    {
        // Each call creates a new FontFamily and brush; wrapping is on so long text breaks within
        // the parent's width.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontFamily = new FontFamily("Segoe UI, Tahoma, Arial"),
            TextAlignment = align,
            Foreground = new SolidColorBrush(color ?? Colors.Black),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        return tb;
    }

    #endregion
}
