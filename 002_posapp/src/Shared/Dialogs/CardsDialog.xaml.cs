/*
 * Drives a three-view dialog: carrier selection, that carrier's denomination tiles, and a list of
 * recently sold cards. Picking a carrier looks the company up by code through ICardService, loads
 * its denominations with stock counts, and only then builds the tile grid and switches views.
 * Tapping an in-stock tile reserves one card, packs it into SelectedCard and closes the dialog;
 * any failure after a reservation id is obtained cancels that hold in a finally block. The shared
 * _reserving flag blocks closing, back navigation and repeat taps while a reservation call is in
 * flight. The recent view loads the last five sold cards, each with a reprint button that records
 * the reprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Shared.Dialogs
{
    public partial class CardsDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Resolved once in the constructor and used for every lookup, reservation, cancellation
        /// and print record in the dialog.
        /// </summary>
        private readonly ICardService _cardService;
        /// <summary>
        /// Database id of the chosen carrier, set by SelectCompanyAsync after a successful lookup
        /// and copied into the reservation result.
        /// </summary>
        private int _currentCompanyId;
        /// <summary>
        /// Brand whose colours, logo and Arabic name style the denomination view; replaced on each
        /// carrier pick.
        /// </summary>
        private CardCompanyBrand _brand = CardCompanyBrand.Almadar;

        /// <summary>
        /// Set to the brand code as soon as a carrier button is clicked, even if loading then
        /// fails; cleared by the back button.
        /// </summary>
        public string? SelectedCompany { get; private set; }
        public decimal? SelectedDenomination { get; private set; }
        /// <summary>
        /// Non-null only after a reservation succeeds; once set, OnDenominationSelectedAsync
        /// ignores further taps.
        /// </summary>
        public CardSelectionResult? SelectedCard { get; private set; }

        /// <summary>
        /// Code used to match the company row in the database and to resolve the display name when
        /// the card is handed over.
        /// </summary>
        private string _currentCompanyCode = string.Empty;
        /// <summary>
        /// Denominations for the current carrier; CreateDenominationCards builds one tile per entry
        /// in this list's order.
        /// </summary>
        private List<DenominationInfo> _loadedDenominations = new();

        /// <summary>
        /// Freezing makes the brush immutable, so one static instance can be shared by every tile
        /// and every dialog instance.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        private static readonly SolidColorBrush Gray100  = Frozen("#F3F4F6");
        private static readonly SolidColorBrush Gray300  = Frozen("#D1D5DB");
        private static readonly SolidColorBrush Gray400  = Frozen("#9CA3AF");
        private static readonly SolidColorBrush Gray500  = Frozen("#6B7280");
        private static readonly SolidColorBrush Gray800  = Frozen("#1F2937");
        private static readonly SolidColorBrush Green50  = Frozen("#ECFDF5");
        private static readonly SolidColorBrush Green700 = Frozen("#15803D");
        private static readonly SolidColorBrush Red50    = Frozen("#FEF2F2");
        private static readonly SolidColorBrush Red600   = Frozen("#DC2626");

        /// <summary>
        /// Returns the column count for the given choice count: a single row
        /// up to five choices, otherwise two balanced rows.
        /// </summary>
        internal static int ColumnsFor(int count)
        {
            // Above five choices the tiles split into two rows: 7 gives ceil(3.5) = 4 columns,
            // laid out as 4 + 3, and 6 gives 3 + 3.
            if (count > 5)
                return (int)Math.Ceiling(count / 2.0);
            // Up to five choices stay on one row; zero still returns 1 so the UniformGrid never
            // gets a zero column count.
            return Math.Max(count, 1);
        }

        /// <summary>
        /// One pass: every denomination card exists before first render, so the
        /// grid is laid out with its real column count from the start.
        /// </summary>
        private void CreateDenominationCards()
        {
            // Clearing first matters because the same grid is reused each time a carrier is
            // picked; old tiles would otherwise stay.
            CardDenominationsGrid.Children.Clear();
            CardDenominationsGrid.Columns = ColumnsFor(_loadedDenominations.Count);
            foreach (var denom in _loadedDenominations)
                CardDenominationsGrid.Children.Add(CreateDenominationCard(denom));
        }

        private Border CreateDenominationCard(DenominationInfo denom)
        {
            // Copied into a local so the hover and press closures keep this tile's brand even if
            // _brand changes later.
            var brand = _brand;
            var tileMargin = new Thickness(6);
            // The cast truncates toward zero, so a value of 7.5 would display as 7.
            int value = (int)denom.Value; // whole dinars, no decimals
            // Stock drives every visual choice below and decides whether any mouse handlers are
            // attached at all.
            bool available = denom.AvailableCount > 0;

            var valueText = new TextBlock
            {
                Text = value.ToString(),
                FontSize = 48,
                FontWeight = FontWeights.Bold,
                Foreground = available ? brand.Dark : Gray400,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            var currencyText = new TextBlock
            {
                Text = "دينار",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = available ? Gray500 : Gray400,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -4, 0, 0)
            };

            // Two-tone availability chip
            var badgeText = new TextBlock
            {
                Text = available ? "متاح" : "نفد",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = available ? Green700 : Red600
            };
            var statusBadge = new Border
            {
                Background = available ? Green50 : Red50,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 2, 12, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                Child = badgeText
            };

            var cardContent = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            cardContent.Children.Add(valueText);
            cardContent.Children.Add(currencyText);
            cardContent.Children.Add(statusBadge);

            var card = new Border
            {
                Background = available ? Brushes.White : Gray100,
                BorderBrush = available ? brand.Primary : Gray300,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(16),
                Height = 156,
                Child = cardContent
            };

            // Outer transparent border is the hit target; its Tag carries the denomination and its
            // margin spaces the tiles in the grid.
            var clickHandler = new Border
            {
                Margin = tileMargin,
                Cursor = available ? Cursors.Hand : Cursors.No,
                Tag = denom,
                Background = Brushes.Transparent,
                Child = card
            };

            // Gives screen readers a label with brand, value and stock status, since the tile is a
            // plain Border, not a Button.
            AutomationProperties.SetName(clickHandler, $"{brand.NameAr} {(int)denom.Value} دينار — {(available ? "متاح" : "نفد")}");

            // Sold-out tiles return here with no handlers, so they can never start a reservation.
            if (!available)
                return clickHandler;

            // Toggles between the filled brand colour and the white resting look; the value and
            // currency text flip to white to stay readable on the fill.
            void SetHot(bool hot)
            {
                card.Background = hot ? brand.Primary : Brushes.White;
                card.BorderBrush = hot ? brand.Dark : brand.Primary;
                valueText.Foreground = hot ? Brushes.White : brand.Dark;
                currencyText.Foreground = hot ? Brushes.White : Gray500;
            }

            clickHandler.MouseEnter += (_, _) => SetHot(true);

            clickHandler.MouseLeave += (_, _) => SetHot(false);

            // Pressing darkens the tile to the brand's dark shade as press feedback; the release
            // handler below restores the hover look.
            clickHandler.MouseLeftButtonDown += (_, _) =>
            {
                card.Background = brand.Dark;
            };

            // Selection runs on button release; the handler is async void in effect, and
            // OnDenominationSelectedAsync handles its own errors.
            clickHandler.MouseLeftButtonUp += async (_, _) =>
            {
                SetHot(true);
                await OnDenominationSelectedAsync(denom);
            };

            return clickHandler;
        }

        public CardsDialog()
        {
            InitializeComponent();
            // GetRequiredService throws if ICardService is not registered in the resolved scope,
            // so construction fails rather than leaving a null service.
            _cardService = WindowServiceScope.For(this).GetRequiredService<ICardService>();
            // While a reservation call is pending the window refuses to close, so the finally
            // block in OnDenominationSelectedAsync always gets to run.
            Closing += (_, e) => { if (_reserving) e.Cancel = true; }; // never abandon a live hold
        }

        private async void AlmadarButton_Click(object sender, RoutedEventArgs e)
            => await SelectCompanyAsync(CardCompanyBrand.Almadar);

        private async void LibyanaButton_Click(object sender, RoutedEventArgs e)
            => await SelectCompanyAsync(CardCompanyBrand.Libyana);

        private async void LttButton_Click(object sender, RoutedEventArgs e)
            => await SelectCompanyAsync(CardCompanyBrand.Ltt);

        /// <summary>
        /// Sets the brand state first, then awaits the data; the view switches only when both the
        /// company and at least one denomination exist.
        /// </summary>
        private async Task SelectCompanyAsync(CardCompanyBrand brand)
        {
            SelectedCompany = brand.Code;
            _currentCompanyCode = brand.Code;
            _brand = brand;
            // Sound happens on click but dialog transition waits for actual data ready
            SoundManager.PlayScanBeep();

            try
            {
                // ✅ Load from database
                var companies = await _cardService.GetTelecomCompaniesAsync();
                // Matching is by code against the full company list; if no row has this code the
                // user is warned and the view stays on carrier selection.
                var company = companies.FirstOrDefault(c => c.Code == _currentCompanyCode);

                if (company == null)
                {
                    DialogHelper.ShowWarning("شركة " + brand.NameAr + " غير موجودة في قاعدة البيانات", "تحذير");
                    return;
                }

                // Stored before loading denominations because the reservation result later reports
                // this id as CompanyId.
                _currentCompanyId = company.Id;

                // ✅ Load denominations BEFORE showing the denomination view
                _loadedDenominations = await _cardService.GetDenominationsWithCountAsync(_currentCompanyId);

                // An empty list keeps the carrier view and prompts the user to add denominations
                // in settings instead of showing an empty grid.
                if (_loadedDenominations.Count == 0)
                {
                    DialogHelper.ShowWarning(
                        "لا توجد فئات لشركة " + brand.NameAr + "\nيرجى إضافة فئات من الإعدادات",
                        "تحذير");
                    return;
                }

                // Dialog switches only when data is ready
                ShowCardDenominations();
            }
            catch (Exception ex)
            {
                // Any load or lookup exception ends up here with its message shown; the view does
                // not change.
                DialogHelper.ShowError("خطأ في تحميل الفئات: " + ex.Message, "خطأ");
            }
        }

        private void ShowCardDenominations()
        {
            // Header, logo, name and card tint are all taken from _brand, which SelectCompanyAsync
            // set before calling this.
            DenomHeader.Background = _brand.HeaderBrush;
            DenomHeader.BorderBrush = _brand.Accent;
            DenomLogo.Source = _brand.Logo;
            DenomCompanyName.Text = _brand.NameAr;

            // The dialog card itself takes the brand tint around the denomination tiles.
            DialogCard.Background = _brand.Tint;
            // Tiles are built while the view is still collapsed, so it becomes visible with its
            // final column count.
            CreateDenominationCards();

            CompanySelectionView.Visibility = Visibility.Collapsed;
            CardDenominationsView.Visibility = Visibility.Visible;
        }

        // Denomination tap → reserve the card first. The reservation holds the
        // selected card so a second cashier can't get the same one; the hold is
        // cancelled if the reservation path fails before handing the card over.
        private bool _reserving;

        private async Task OnDenominationSelectedAsync(DenominationInfo denom)
        {
            // Guards against a second tap while a reservation is in flight and against any tap
            // after a card has already been handed over.
            if (_reserving || SelectedCard != null) return; // ignore double-clicks
            // Repeats the stock check from the tile builder, so a call from any entry point still
            // refuses a denomination with no stock.
            if (denom.AvailableCount <= 0)
            {
                SoundManager.PlayError();
                DialogHelper.ShowWarning("لا توجد كروت متاحة لهذه الفئة", "تحذير");
                return;
            }

            // Set before the first await so the Closing guard, the back button and repeated taps
            // all see the reservation as active.
            _reserving = true;
            // Zero means no card is held yet; the finally block cancels only when a non-zero id
            // was received and the card was not handed over.
            long reservedId = 0;
            bool handedOver = false;
            try
            {
                var reservation = await _cardService.ReserveCardAsync(
                    denom.DenominationId, App.CurrentUser?.Id);
                // A rejected reservation leaves reservedId at 0, so nothing is cancelled; the
                // service's message is shown to the cashier.
                if (!reservation.Success)
                {
                    SoundManager.PlayError();
                    DialogHelper.ShowWarning("فشل في حجز الكرت: " + reservation.Message, "تحذير");
                    return;
                }
                // From here on any exception before handedOver is set makes the finally block
                // cancel this specific card.
                reservedId = reservation.CardId;

                SoundManager.PlayScanBeep();
                // Company name comes from the brand table by code; if the code is unknown the raw
                // code is shown instead.
                SelectedDenomination = denom.Value;
                // Display name from the company code, falling back to the code itself
                string companyName = CardCompanyBrand.ByCode(_currentCompanyCode)?.NameAr
                                     ?? _currentCompanyCode;
                // Carry the denomination's selling and purchase prices with the card.
                SelectedCard = new CardSelectionResult
                {
                    CardId        = reservation.CardId,
                    PIN           = reservation.CardPin ?? string.Empty,
                    CompanyId     = _currentCompanyId,
                    CompanyName   = companyName,
                    CompanyCode   = _currentCompanyCode,
                    DenominationId = denom.DenominationId,
                    Value         = denom.Value,
                    SalePrice     = denom.SalePrice,
                    PurchasePrice = denom.PurchasePrice
                };
                // Marks the card as handed over so the finally block keeps the hold in place
                // instead of cancelling it.
                handedOver = true;
            }
            catch (Exception)
            {
                // Exceptions are shown as a generic retry message; the finally block still runs
                // and releases any card already reserved.
                SoundManager.PlayError();
                DialogHelper.ShowError("تعذّر حجز الكرت — أعد المحاولة بعد لحظة", "خطأ");
                return;
            }
            finally
            {
                // Release the hold on every non-handoff exit so the card
                // never strands as Reserved.
                if (reservedId != 0 && !handedOver)
                {
                    // Cancellation passes the reservation owner token; a failure here is swallowed
                    // so it cannot replace the original error or skip resetting _reserving.
                    try { await _cardService.CancelCardReservationAsync(reservedId, CardReservationOwner.Token); } catch { }
                }
                // Always cleared, whether the reservation succeeded, was refused or threw.
                _reserving = false;
            }

            // Closing happens only after finally has cleared _reserving, so the Closing guard in
            // the constructor no longer sees an active reservation.
            if (handedOver) SafeClose(true);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocking back during a reservation keeps the user on the tiles until the pending
            // call resolves.
            if (_reserving) return; // no back-navigation mid-reservation
            SoundManager.PlayScanBeep();
            // Clears the carrier and value picks but keeps _loadedDenominations; the next carrier
            // pick reloads and rebuilds the grid.
            SelectedCompany = null;
            SelectedDenomination = null;
            CardDenominationsView.Visibility = Visibility.Collapsed;
            CompanySelectionView.Visibility = Visibility.Visible;
            // The companies view keeps the untinted white card.
            DialogCard.Background = System.Windows.Media.Brushes.White;
        }

        protected override void OnEscapePressed()
        {
            // Escape steps back one level from either sub-view; only on the carrier view does it
            // fall through to the base dialog behaviour.
            if (CardDenominationsView.Visibility == Visibility.Visible)
            {
                BackButton_Click(this, new RoutedEventArgs());
            }
            else if (RecentCardsView.Visibility == Visibility.Visible)
            {
                BackFromRecentButton_Click(this, new RoutedEventArgs());
            }
            else
            {
                base.OnEscapePressed();
            }
        }

        private async void CardDenomination_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the sender is a Button whose Tag holds a DenominationInfo; any other
            // sender is ignored.
            if (sender is Button btn && btn.Tag is DenominationInfo denom)
                await OnDenominationSelectedAsync(denom);
        }

        private async void RecentCardsButton_Click(object sender, RoutedEventArgs e)
        {
            SoundManager.PlayScanBeep();
            // Rows are loaded before the view switches, so the list appears already filled rather
            // than empty.
            await LoadRecentCardsAsync();
            CompanySelectionView.Visibility = Visibility.Collapsed;
            RecentCardsView.Visibility = Visibility.Visible;
        }

        private async Task LoadRecentCardsAsync()
        {
            try
            {
                // Cleared before the query so a reload, such as after a reprint, replaces the rows
                // instead of appending to them.
                RecentCardsPanel.Children.Clear();
                // Asks the service for five recent sold cards; each one becomes a row in the order
                // returned.
                var recentCards = await _cardService.GetRecentSoldCardsAsync(5);

                // With no sales the panel shows a single centred message instead of rows.
                if (recentCards.Count == 0)
                {
                    var emptyMessage = new TextBlock
                    {
                        Text = "لا توجد كروت مباعة",
                        FontSize = 14,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 20, 0, 20)
                    };
                    RecentCardsPanel.Children.Add(emptyMessage);
                    return;
                }

                // Exceptions during loading are reported below; the panel keeps whatever rows
                // were added before the failure.
                foreach (var card in recentCards)
                {
                    var cardRow = CreateRecentCardRow(card);
                    RecentCardsPanel.Children.Add(cardRow);
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحميل الكروت: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Recent-cards row: logo + company/value + sale time + a reprint button
        /// that shows no price.
        /// </summary>
        private Border CreateRecentCardRow(Models.Card card)
        {
            // Brand is looked up from the company's English name; an unknown or missing name gives
            // null, and every brand colour below falls back to grays.
            var brand = CardCompanyBrand.ByCode(card.TelecomCompany?.NameEn);
            var row = new Border
            {
                Background = Brushes.White,
                BorderBrush = brand?.Primary ?? Gray300,
                BorderThickness = new Thickness(0, 0, 4, 0), // brand chip rail
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 10, 12, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The logo is added only when the brand has one; it sits in column 0 by default.
            if (brand?.Logo is System.Windows.Media.ImageSource logo)
                grid.Children.Add(new Image
                {
                    Source = logo,
                    Width = 36,
                    Height = 36,
                    Margin = new Thickness(0)
                });

            var infoPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            string companyName = card.TelecomCompany?.NameAr ?? "غير معروف";
            // A missing denomination shows as 0 in the title; the value is truncated to whole
            // units like the tiles.
            decimal value = card.CardDenomination?.Value ?? 0;

            var titleText = new TextBlock
            {
                Text = $"كرت {companyName} - {((int)value)} د.ل",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Gray800
            };

            // Stays empty when the card has no sale time, so the reprint note may be the only
            // text.
            string detailsText = "";
            string formattedTime;
            // Converts the 24-hour clock to 12-hour: 13:05 shows as 1:05 with the evening word,
            // 00:30 as 12:30 with the morning word, and 12:00 as 12:00 evening.
            if (card.SoldAt is DateTime soldAt)
            {
                string period = soldAt.Hour >= 12 ? "مساءً" : "صباحاً";
                int displayHour = soldAt.Hour % 12;
                if (displayHour == 0) displayHour = 12;
                formattedTime = $"{soldAt:yyyy/MM/dd} - {displayHour}:{soldAt:mm} {period}";
                detailsText = formattedTime;
            }

            // Appends the reprint count only when it is positive; for PrintCount 2 the note reads
            // with the number 2 after a middle dot.
            if (card.PrintCount > 0)
            {
                detailsText += $" · أُعيدت طباعته {card.PrintCount} مرّة";
            }

            var detailsTextBlock = new TextBlock
            {
                Text = detailsText,
                FontSize = 12,
                Foreground = Gray500,
                Margin = new Thickness(0, 2, 0, 0)
            };

            infoPanel.Children.Add(titleText);
            infoPanel.Children.Add(detailsTextBlock);
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);

            var printButton = new Button
            {
                Content = "🖨 طباعة",
                Height = 36,
                Padding = new Thickness(14, 0, 14, 0),
                Cursor = Cursors.Hand,
                Tag = card,
                Background = brand?.Tint ?? Gray100,
                Foreground = brand?.Dark ?? Gray800,
                BorderBrush = brand?.Primary ?? Gray300,
                BorderThickness = new Thickness(1),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // One shared handler serves every row; it reads the card back from the sender's Tag.
            printButton.Click += PrintRecentCard_Click;

            Grid.SetColumn(printButton, 2);
            grid.Children.Add(printButton);

            row.Child = grid;
            return row;
        }

        private void PrintRecentCard_Click(object sender, RoutedEventArgs e)
        {
            // Anything but a Button carrying a Card is ignored silently.
            if (sender is Button btn && btn.Tag is Models.Card card)
            {
                try
                {
                    string companyName = card.TelecomCompany?.NameAr ?? "";
                    // The English company name is passed as the company code, matching the key
                    // used for the brand lookup in the row builder.
                    string companyCode = card.TelecomCompany?.NameEn ?? "";
                    decimal faceValue  = card.CardDenomination?.Value     ?? 0m;
                    // Missing denomination data falls back to zero for both face value and sale
                    // price.
                    decimal salePrice  = card.CardDenomination?.SalePrice ?? 0m;

                    var cardInfo = new SoldCardInfo
                    {
                        CardId      = card.Id,
                        CompanyName = companyName,
                        CompanyCode = companyCode,
                        Value       = faceValue,
                        SalePrice   = salePrice
                    };

                    cardInfo.PIN = card.PIN ?? "";

                    // Copies the id into a local so the callback records the reprint for this
                    // card.
                    var cardId = card.Id; // closure: re-printing bumps PrintCount
                    var printDialog = new CardPrintDialog(cardInfo)
                    {
                        OnPrinted = () => RecordReprintAsync(cardId)
                    };
                    // Shown modally, so this handler returns only after the print dialog closes;
                    // exceptions while building or showing it are reported below.
                    printDialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowError("خطأ في الطباعة: " + ex.Message, "خطأ");
                }
            }
        }

        /// <summary>
        /// Records a successful reprint. Wrapped in try/catch — the print itself has
        /// already succeeded; a failed bookkeeping write must never surface as an error.
        /// </summary>
        private async Task RecordReprintAsync(long cardId)
        {
            // Records the reprint and, if the recent view is still showing, reloads it so the new
            // count appears; any error here is dropped.
            try
            {
                await _cardService.RecordCardPrintAsync(cardId);
                // Refresh the list so the updated count shows while it is open.
                if (RecentCardsView.Visibility == Visibility.Visible)
                    await LoadRecentCardsAsync();
            }
            catch (Exception)
            {
                // Non-fatal bookkeeping miss — never block the next print.
            }
        }

        private void BackFromRecentButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike BackButton_Click, this does not check _reserving, because no reservation can
            // start from the recent view.
            SoundManager.PlayScanBeep();
            RecentCardsView.Visibility = Visibility.Collapsed;
            CompanySelectionView.Visibility = Visibility.Visible;
        }
    }
}
