/*
 * Command properties built once in the constructor, and the selected filter values. The values all
 * start at "الكل"; handlers write them, and the Matches methods, UpdateSummary and BuildFilterInfo
 * read them.
 */
using System.Windows.Input;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        public ICommand ViewInvoiceCommand { get; }
        public ICommand PrintInvoiceCommand { get; }
        public ICommand FilterByPaymentMethodCommand { get; }
        public ICommand FilterByOperationTypeCommand { get; }
        public ICommand FilterByServiceTypeCommand { get; }
        public ICommand PrintReportCommand { get; }

        protected string _selectedPaymentMethodFilter = "الكل";
        protected string _selectedOperationTypeFilter = "الكل";
        protected string _selectedServiceTypeFilter = "الكل";

        protected readonly System.Threading.SemaphoreSlim _dbLock = new(1, 1);
    }
}
