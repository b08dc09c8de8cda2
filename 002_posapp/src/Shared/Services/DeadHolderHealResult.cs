/*
 * Holds the outcome of one heal pass over deleted products: a count for each kind of row changed,
 * or an error message, along with a summary text for the log.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// <para>The result of a heal pass over deleted products: how many rows of each kind were changed, or the error if it failed.</para>
    /// </summary>
    public sealed class DeadHolderHealResult
    {
        public bool Ran { get; set; }
        public int Products { get; set; }
        public int Variants { get; set; }
        public int PurchaseLines { get; set; }
        public int Quantities { get; set; }
        public int Shortages { get; set; }
        public string Error { get; set; }

        /// <summary>True when any of the counts is above zero.</summary>
        public bool Changed => Products + Variants + PurchaseLines + Quantities + Shortages > 0;

        /// <summary>
        /// With no error the summary lists every count, zeros included; otherwise it is a failure
        /// prefix followed by Error. Changed sums the counts, so Variants 2 with every other count
        /// at 0 gives 2, and Changed is true.
        /// </summary>
        public override string ToString() => Error == null
            ? $"أصناف محذوفة حُرّر باركودها {Products} · نكهات {Variants} · بنود شراءٍ عاد باركودها {PurchaseLines} · محذوفٌ صُفّرت كميته {Quantities} · نواقص مدموجٍ عادت لمضيفها {Shortages}"
            : "فشل: " + Error;
    }
}
