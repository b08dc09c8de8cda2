/*
 * Merges live rows and deleted rows into one list ordered newest first, with a single pass over
 * two sequences that are each already in descending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// دمج الصفوف الحيّة مع صفوف المحذوفات في قائمة واحدة مرتّبة بالتاريخ تنازلياً.
    /// </summary>
    public static class DeletedRows
    {
        /// <summary>
        /// دمج مرتّب. <paramref name="live"/> مرتّبة تنازلياً بالتاريخ ذاته؛ تُرتَّب
        /// المحذوفات وحدها ثمّ تُدمج. وبلا محذوفات تُعاد القائمة الحيّة كما هي.
        /// </summary>
        public static List<T> Merge<T>(
            IReadOnlyList<T> live,
            IEnumerable<T> deleted,
            Func<T, DateTime> date)
        {
            // Only the deleted rows are sorted here; live must already be descending by the same
            // date selector, or the merge order is wrong. When there are no deleted rows, a live
            // List<T> is returned as the same instance, not a copy.
            var tomb = deleted.OrderByDescending(date).ToList();
            if (tomb.Count == 0)
                return live as List<T> ?? live.ToList();
            var merged = new List<T>(live.Count + tomb.Count);
            int i = 0;
            // المقارنة صارمة: عند تساوي التاريخ يسبق الصفّ الحيّ.
            foreach (var row in live)
            {
                // Worked example: live dates 10, 8 and deleted dates 9, 8 give 10, 9, 8 (live), 8
                // (deleted).
                while (i < tomb.Count && date(tomb[i]) > date(row))
                    merged.Add(tomb[i++]);
                merged.Add(row);
            }
            while (i < tomb.Count) merged.Add(tomb[i++]);
            return merged;
        }
    }
}
