using System.ComponentModel.DataAnnotations;

namespace pos_app.Models
{
    /// <summary>
    /// حالة الكرت – قيم محددة
    /// </summary>
    public enum CardStatus
    {
        Available,
        Reserved,
        Sold
    }
}
