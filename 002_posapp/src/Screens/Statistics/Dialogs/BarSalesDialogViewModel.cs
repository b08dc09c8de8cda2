/*
 * The sales behind one bar of the period chart: the bar's heading, total and day count come with
 * it, and the invoices and products of its slice are read from the sales service when the dialog
 * opens.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Statistics.Dialogs
{
    /// <summary>
    /// Holds one bar's fixed figures, given at construction, and fills the two collections when the
    /// dialog's Loaded handler calls LoadAsync. LoadAsync raises IsLoading, reads the slice's
    /// invoices and then its products from a scoped sales service, refills the collections, and on
    /// failure puts the exception message in Error.
    /// </summary>
    public class BarSalesDialogViewModel : BaseViewModel
    {
        private bool _isLoading;
        private string _error = string.Empty;

        public BarSalesDialogViewModel(string subject, string title, SalesSlice slice, decimal total, int days, string note)
        {
            Subject = subject;
            Title = title;
            Slice = slice;
            Total = total;
            Days = days;
            Note = note;
        }

        public string Subject { get; }
        public string Title { get; }
        public SalesSlice Slice { get; }
        public decimal Total { get; }
        public int Days { get; }
        public string Note { get; }

        public ObservableCollection<InvoiceDisplayModel> Invoices { get; } = new();
        public ObservableCollection<ProductSalesStatistics> Products { get; } = new();

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public string Error
        {
            get => _error;
            private set => SetProperty(ref _error, value);
        }

        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                // A scope per load, so the sales service and what it resolves are disposed once
                // this load ends.
                using var scope = App.ServiceProvider.CreateScope();
                var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
                // Both reads finish before either collection is cleared, so if one throws, the
                // lists keep what they held.
                var invoices = await sales.GetSliceInvoicesAsync(Slice);
                var products = await sales.GetProductSalesStatisticsAsync(Slice);
                // Clearing before adding makes a repeated LoadAsync replace the lines rather than
                // append them.
                Invoices.Clear();
                foreach (var i in invoices) Invoices.Add(i);
                Products.Clear();
                foreach (var p in products) Products.Add(p);
            }
            catch (Exception ex)
            {
                // Only the message is kept for the view to show.
                Error = ex.Message;
            }
            finally
            {
                // Runs after success and failure alike, so the loading state always ends.
                IsLoading = false;
            }
        }
    }
}
