/*
 * Builds the per-user cards of the mobile sync status tab. LatestSyncSql picks the newest audit
 * entry for each user and sync kind. ReadLatestAsync copies those rows into tuples, and BuildCards
 * folds them into one UserSyncInfo per user, turning each time into text through FormatDateTime.
 * LoadDataAsync does this on a worker thread with its own service scope, then replaces
 * UserSyncList and IsEmpty on the UI thread, once from the constructor and again on each
 * RefreshCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Shared.Base;

namespace pos_app.Screens.Settings.MobileSync
{
    /// <summary>
    /// <para>ViewModel for MobileSyncTab</para>
    /// <para>نموذج عرض لتبويب مراقبة المزامنة مع الهاتف</para>
    /// </summary>
    public class MobileSyncTabViewModel : BaseViewModel
    {
        private bool _isLoading;
        private bool _isEmpty;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

        public ObservableCollection<UserSyncInfo> UserSyncList { get; } = new();
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// <para>الاستعلام الوحيد المستخدم لقراءة حالة المزامنة لكل مستخدم</para>
        /// <para>كل نوع مزامنة (منتجات/فواتير/مرتجعات/كاش) يظهر في سطر منفصل خاص به (أحدث حدث لكل مستخدم ونوع)
        /// حتى يعرف المدير ما هو الجزء الذي توقف التحديث عنده بالتحديد</para>
        /// </summary>
        internal const string LatestSyncSql = @"
                    SELECT a.UserName, a.Action, a.CreatedAt, a.Details
                    FROM AuditLog a
                    INNER JOIN (
                        SELECT MAX(Id) AS Id
                        FROM AuditLog
                        WHERE Action IN ('MobileProductSync', 'MobileSaleSync', 'MobileReturnSync', 'MobileCacheSync')
                          AND Source IN ('Mobile', 'API')
                        GROUP BY UserName, Action
                    ) m ON m.Id = a.Id";

        public MobileSyncTabViewModel()
        {
            RefreshCommand = new RelayCommand(async _ => await LoadDataAsync());
            _ = LoadDataAsync();
        }

        /// <summary>
        /// نقل صفوف <see cref="LatestSyncSql"/> إلى قائمة في الذاكرة.
        /// </summary>
        internal static async Task<List<(string? UserName, string Action, DateTime CreatedAt, string? Details)>> ReadLatestAsync(DbConnection connection)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = LatestSyncSql;
            var rows = new List<(string? UserName, string Action, DateTime CreatedAt, string? Details)>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // MinValue marks a missing time. A null column leaves it, and so does text that
                // fails to parse, because TryParse sets d back to MinValue. FormatDateTime renders
                // MinValue as not yet synced.
                DateTime d = DateTime.MinValue;
                if (!reader.IsDBNull(2))
                {
                    // If the provider cannot return the column as a DateTime, the value is read as
                    // text and parsed with the invariant culture.
                    try { d = reader.GetDateTime(2); }
                    catch { DateTime.TryParse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.None, out d); }
                }
                // Ordinals follow the SELECT order. Action is read without a null check because
                // the query's filter admits only the four sync action names.
                rows.Add((
                    reader.IsDBNull(0) ? null : reader.GetString(0),
                    reader.GetString(1),
                    d,
                    reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
            return rows;
        }

        /// <summary>
        /// تجميع الصفوف القادمة من <see cref="ReadLatestAsync"/> إلى بطاقة واحدة لكل مستخدم.
        /// يُرتّب المستخدمون حسب أحدث مزامنة لديهم (الأحدث أولاً).
        /// </summary>
        internal static List<UserSyncInfo> BuildCards(
            IEnumerable<(string? UserName, string Action, DateTime CreatedAt, string? Details)> rows,
            DateTime now)
        {
            var ordered = new List<(DateTime Max, UserSyncInfo Card)>();
            // Names are trimmed before grouping, so ' Ali' and 'Ali' share one card, and null or
            // blank names all fall into a single placeholder card.
            foreach (var group in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.UserName) ? "بدون اسم" : r.UserName!.Trim()))
            {
                var card = new UserSyncInfo { UserName = group.Key };
                foreach (var r in group)
                {
                    var when = FormatDateTime(r.CreatedAt, now);
                    var det = r.Details ?? "";
                    // If trimming merges two names that both have a row for the same action, the
                    // row enumerated last wins. Actions outside these four leave the card
                    // unchanged.
                    switch (r.Action)
                    {
                        case "MobileProductSync":
                            card.LastProductSync = when; card.ProductSyncDetails = det; break;
                        case "MobileSaleSync":
                            card.LastSaleSync = when; card.SaleSyncDetails = det; break;
                        case "MobileReturnSync":
                            card.LastReturnSync = when; card.ReturnSyncDetails = det; break;
                        case "MobileCacheSync":
                            card.LastCacheSync = when; card.CacheSyncDetails = det; break;
                    }
                }
                // Example: a user with syncs at 09:00 and 11:00 sorts by 11:00, ahead of a user
                // whose only sync was at 10:00. Users whose times are all MinValue sort last.
                ordered.Add((group.Max(r => r.CreatedAt), card));
            }
            return ordered.OrderByDescending(c => c.Max).Select(c => c.Card).ToList();
        }

        private async Task LoadDataAsync()
        {
            IsLoading = true;
            IsEmpty = false;

            try
            {
                // Reading and folding run off the UI thread. The scope is created inside the
                // delegate, so the AppDbContext it resolves is disposed when the delegate ends.
                var cards = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    // The command runs on the context's own connection, which must be open before
                    // ExecuteReaderAsync. It is opened here only if it is not open already.
                    var connection = context.Database.GetDbConnection();
                    if (connection.State != ConnectionState.Open)
                        await connection.OpenAsync();

                    var rows = new List<(string? UserName, string Action, DateTime CreatedAt, string? Details)>();
                    // A failing query is swallowed and leaves rows empty, so the tab shows its
                    // empty state rather than taking the outer error path.
                    try
                    {
                        rows = await ReadLatestAsync(connection);
                    }
                    catch (Exception)
                    {
                    }

                    return BuildCards(rows, DateTime.Now);
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UserSyncList.Clear();
                    foreach (var info in cards)
                        UserSyncList.Add(info);
                    IsEmpty = cards.Count == 0;
                });
            }
            catch (Exception)
            {
                // Failures outside the query itself, such as resolving the context or opening the
                // connection, end here and clear any cards from an earlier load.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UserSyncList.Clear();
                    IsEmpty = true;
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Produces the two-line text for one sync time: the timestamp on a 12-hour clock with an
        /// AM/PM marker, then the elapsed time in parentheses.
        /// </summary>
        internal static string FormatDateTime(DateTime dt, DateTime now)
        {
            if (dt == DateTime.MinValue) return "لم يتم بعد";
            var diff = now - dt;

            string ago;
            // Each band truncates: 25 minutes shows minutes, 3.9 hours shows 3 hours, 50 hours
            // shows 2 days. A time later than now gives a negative difference and also reads as
            // now.
            if (diff.TotalMinutes < 1) ago = "الآن";
            else if (diff.TotalMinutes < 60) ago = $"منذ {(int)diff.TotalMinutes} دقيقة";
            else if (diff.TotalHours < 24) ago = $"منذ {(int)diff.TotalHours} ساعة";
            else ago = $"منذ {(int)diff.TotalDays} يوم";

            return $"{dt:yyyy/MM/dd hh:mm tt}\n({ago})";
        }
    }

    /// <summary>
    /// <para>Data model for UserSyncInfo</para>
    /// <para>نموذج بيانات لحالة مزامنة المستخدم</para>
    /// </summary>
    public class UserSyncInfo
    {
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        /// <summary>
        /// Each default equals FormatDateTime's text for MinValue, so a kind with no audit row and
        /// a time that could not be read look the same on the card.
        /// </summary>
        public string LastProductSync { get; set; } = "لم يتم بعد";
        public string ProductSyncDetails { get; set; } = "";
        public string LastSaleSync { get; set; } = "لم يتم بعد";
        public string SaleSyncDetails { get; set; } = "";
        public string LastReturnSync { get; set; } = "لم يتم بعد";
        public string ReturnSyncDetails { get; set; } = "";
        public string LastCacheSync { get; set; } = "لم يتم بعد";
        public string CacheSyncDetails { get; set; } = "";
    }
}
