/*
 * The data a quotation (QuotationBuilder) and a delivery note (DeliveryNoteBuilder) are printed
 * from: number, dates, the party, the item rows and the notes.
 */
using System.Collections.Generic;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>عرض سعرٍ لزبون.</summary>
    public class QuotationData
    {
        public string Number { get; set; } = "";
        public DateTime Date { get; set; }
        public DateTime ValidUntil { get; set; }
        public string CustomerName { get; set; } = "";
        public string? CustomerPhone { get; set; }
        public List<ItemRow> Items { get; set; } = new();
        public decimal TotalAmount { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>إذن تسليم بضاعة.</summary>
    public class DeliveryNoteData
    {
        public string Number { get; set; } = "";
        public DateTime Date { get; set; }
        public string? RelatedInvoiceNumber { get; set; }
        public string CustomerName { get; set; } = "";
        public string? CustomerPhone { get; set; }
        public string? CustomerAddress { get; set; }
        public List<ItemRow> Items { get; set; } = new();
        public string? Notes { get; set; }
    }
}
