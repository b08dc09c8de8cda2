/*
 * The thermal receipt of a customer or supplier payment on wide (80 mm) paper. The receipt is the
 * one ThermalReceiptsExtra lays out: its ThermalComponents rows take the paper's width, so the same
 * layout serves both paper sizes.
 */
using System.Windows.Controls;
using pos_app.Models;

namespace pos_app.Shared.Helpers.Printing;

public static class PaymentReceiptBuilder
{
    public static Grid CreateCustomerReceipt(CustomerTransaction t, Customer customer, decimal remainingDebt)
        => ThermalReceiptsExtra.CustomerPaymentReceipt(t, customer, remainingDebt);

    public static Grid CreateSupplierReceipt(SupplierTransaction t, Supplier supplier, decimal remainingDebt)
        => ThermalReceiptsExtra.SupplierPaymentReceipt(t, supplier, remainingDebt);
}
