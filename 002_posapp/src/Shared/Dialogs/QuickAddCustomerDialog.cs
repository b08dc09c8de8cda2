/*
 * Creates one customer from a name and an optional phone and saves it through ICustomerService.
 * The constructor fixes the mode. In oil-change mode the title and phone label change, the phone
 * becomes required, and the saved customer is flagged IsOilChangeOnly. Add_Click validates the
 * input, builds the Customer and awaits the service. It closes with true only after a successful
 * save, leaving the result in CreatedCustomer. Any failure keeps the dialog open for another try.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Validators;
using pos_app.Shared.Services;
using pos_app.Models;

namespace pos_app.Shared.Dialogs
{
    public partial class QuickAddCustomerDialog : BaseResponsiveDialog
    {
        private static readonly Regex DigitRegex = new(@"^[0-9٠-٩]+$", RegexOptions.Compiled);

        private readonly bool _oilChangeMode;
        /// <summary>
        /// Set while a save is awaited, so a second click on Add cannot submit the same customer
        /// twice.
        /// </summary>
        private bool _saving = false;

        /// <summary>The newly created customer when the dialog closes with DialogResult=true.</summary>
        public Customer? CreatedCustomer { get; private set; }

        [Obsolete("XAML self-test only")]
        public QuickAddCustomerDialog()
        {
            InitializeComponent();
        }

        public QuickAddCustomerDialog(string initialName, bool oilChangeMode)
        {
            InitializeComponent();
            _oilChangeMode = oilChangeMode;
            // A null initial name becomes an empty box instead of failing on Trim.
            NameBox.Text = (initialName ?? string.Empty).Trim();
            if (oilChangeMode)
                TitleText.Text = "إضافة زبون تغيير زيت";
            PhoneLabel.Text = oilChangeMode
                ? "رقم الهاتف (مطلوب — 10 أرقام تبدأ بـ 09)"
                : "رقم الهاتف (اختياري — 10 أرقام تبدأ بـ 09)";
        }

        protected override void OnDialogInitialized()
        {
            NameBox.Focus();
            // The caret goes to the end so the prefilled name can be extended directly.
            NameBox.CaretIndex = NameBox.Text.Length;
        }

        // Phone box is numeric-only
        private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !DigitRegex.IsMatch(e.Text);
        }

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            if (_saving) return;

            string name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                DialogHelper.ShowWarning("اكتب اسم الزبون", "تحذير");
                NameBox.Focus();
                return;
            }

            string phoneRaw = PhoneBox.Text?.Trim() ?? string.Empty;
            // Only oil-change mode rejects a blank phone; normal mode continues without one.
            if (_oilChangeMode && string.IsNullOrWhiteSpace(phoneRaw))
            {
                DialogHelper.ShowWarning("رقم الهاتف مطلوب لزبون تغيير الزيت", "تحذير");
                PhoneBox.Focus();
                return;
            }

            // Phone is optional in normal mode — empty becomes NULL.
            string? phone = string.IsNullOrWhiteSpace(phoneRaw)
                ? null
                : CustomerValidator.NormalizePhone(phoneRaw);

            _saving = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<ICustomerService>();

                var customer = new Customer
                {
                    Name = name,
                    Phone = phone,
                    IsOilChangeOnly = _oilChangeMode
                };

                var (success, errorMessage) = await service.AddCustomerAsync(customer);
                // A rejected save shows the service's message and returns. The finally block still
                // clears _saving, so Add works again.
                if (!success)
                {
                    DialogHelper.ShowError(errorMessage, "خطأ");
                    return;
                }

                // Exposes the same instance that was handed to the service, so callers receive
                // exactly the object that was saved.
                CreatedCustomer = customer;
                SafeClose(true);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر إضافة الزبون: {ex.Message}", "خطأ");
            }
            finally
            {
                _saving = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => SafeClose(false);
    }
}
