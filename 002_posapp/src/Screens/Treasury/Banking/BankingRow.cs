/*
 * Row view model for one banking movement: the constructor formats every display value once from
 * the movement, and afterwards only the edit marker and its tooltip can change.
 */
using System;
using pos_app.Shared.Base;
using pos_app.Shared.Services.Banking;

namespace pos_app.Screens.Treasury.Banking
{
    /// <summary>
    /// سطر حركةٍ في جدول التدفق — نصوصه مصاغةٌ مسبقاً.
    /// </summary>
    public sealed class BankingRow : BaseViewModel, pos_app.Shared.Services.DocumentChanges.IChangeMarkedRow
    {
        private bool _isEdited;

        /// <summary>
        /// Drops the fixed services suffix from DocNumber when present, compared ordinally; other
        /// numbers pass through unchanged.
        /// </summary>
        public string ChangeNumber =>
            DocNumber.EndsWith("-خدمات", StringComparison.Ordinal)
                ? DocNumber.Substring(0, DocNumber.Length - "-خدمات".Length)
                : DocNumber;
        /// <summary>
        /// Rows here never represent deleted entries, so these values are constant.
        /// </summary>
        public bool IsDeleted => false;
        public int DeletedArchiveId => 0;

        public bool IsEdited { get => _isEdited; set => SetProperty(ref _isEdited, value); }
        public string EditedTip { get => _editedTip; set => SetProperty(ref _editedTip, value); }
        private string _editedTip = System.String.Empty;

        public BankingRow(BankingMovement m)
        {
            Movement = m;
            // Invariant culture with fixed patterns gives four-digit-year, slash-separated dates
            // and 24-hour times on any machine.
            DateText = m.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
            TimeText = m.Date.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            Kind = m.Kind;
            DocNumber = m.DocNumber;
            Party = string.IsNullOrWhiteSpace(m.Party) ? "—" : m.Party;
            // A zero side is left blank, so each row shows an amount only in its own column;
            // IsIncoming uses the same In > 0 test.
            InText = m.In > 0 ? BankingFormat.Money(m.In) : "";
            OutText = m.Out > 0 ? BankingFormat.Money(m.Out) : "";
            UserName = m.UserName;
            IsIncoming = m.In > 0;
        }

        public BankingMovement Movement { get; }
        public string DateText { get; }
        public string TimeText { get; }
        public string Kind { get; }
        public string DocNumber { get; }
        public string Party { get; }
        public string InText { get; }
        public string OutText { get; }
        public string UserName { get; }
        public bool IsIncoming { get; }
    }
}
