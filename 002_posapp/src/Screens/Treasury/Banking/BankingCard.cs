/*
 * View model for one coloured card in the banking flow. It holds one account's movements, or the
 * cash ones when the id is null. Totals, net and texts all derive from those movements, while the
 * colour pair comes from the id. Checking or unchecking the card notifies the owner through the
 * changed callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Shared.Base;
using pos_app.Shared.Services.Banking;

namespace pos_app.Screens.Treasury.Banking
{
    /// <summary>
    /// بطاقة لونية واحدة من صف التدفق: جهة إيداع واحدة مع كل حركاتها.
    /// </summary>
    public sealed class BankingCard : BaseViewModel
    {
        private readonly Action _changed;
        private bool _isChecked;
        private bool _isSelected;

        /// <summary>
        /// Example: serviceId 8 picks Palette[8 % 6], the third pair, and -8 picks the same pair
        /// through Math.Abs; a null id takes the fixed neutral pair.
        /// </summary>
        public BankingCard(int? serviceId, string name,
            IReadOnlyList<BankingMovement> movements, bool isChecked, Action changed)
        {
            ServiceId = serviceId;
            Name = name;
            Movements = movements;
            _isChecked = isChecked;
            // The callback is invoked without a null check, so callers must pass a delegate.
            _changed = changed;

            // In and Out are summed once here, while Count reads Movements each time it is asked.
            In = movements.Sum(m => m.In);
            Out = movements.Sum(m => m.Out);

            // اللون مشتقٌّ من رقم الحساب فيبقى ثابتاً للجهة نفسها، والنقد بلونٍ محايد؛
            // واللون لا يدلّ هنا على الصافي (<c>IsNetNegative</c> يدلّ عليه في نفس البطاقة).
            (AccentColor, SoftColor) = serviceId.HasValue
                ? Palette[Math.Abs(serviceId.Value) % Palette.Length]
                : ("#64748B", "#F8FAFC");
        }

        /// <summary>رقم الحساب المرتبط بها؛ <c>null</c> لحركتَي النقد.</summary>
        public int? ServiceId { get; }

        /// <summary>مفتاحٌ ثابتٌ للحساب: رقم الحساب، أو<c>-</c> للنقد.</summary>
        public string Key => ServiceId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";

        public string Name { get; }

        /// <summary>الحركات كلّها.</summary>
        public IReadOnlyList<BankingMovement> Movements { get; }

        public decimal In { get; }
        public decimal Out { get; }
        /// <summary>
        /// Example: In 500 and Out 750 give Net -250, so IsNetNegative is true and NetText reads
        /// -250.00.
        /// </summary>
        public decimal Net => In - Out;
        public int Count => Movements.Count;

        public string InText => BankingFormat.Money(In);
        public string OutText => BankingFormat.Money(Out);
        public string NetText => BankingFormat.Money(Net);
        public bool IsNetNegative => Net < 0;
        public string CountText => BankingFormat.Operations(Count);

        /// <summary>لون الشريط الأساسي.</summary>
        public string AccentColor { get; }

        /// <summary>لون الخلفيّة المُزاحة عن الأساسي — القرص والشارة.</summary>
        public string SoftColor { get; }

        /// <summary>تُفعَّل البطاقة لتشمل صفّها، أو تُعطَّل لتُستبعد.</summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The owner is told only when SetProperty reports a change, so setting the same
                // value again triggers nothing.
                if (SetProperty(ref _isChecked, value))
                    _changed();
            }
        }

        /// <summary>تمييزٌ بصريٌّ للبطاقة المقفولة على إظهار حركاتها.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        // أزواج (خطّ أساسي، فاتح).
        private static readonly (string, string)[] Palette =
        {
            ("#2563EB", "#EFF6FF"), ("#0D9488", "#F0FDFA"), ("#7C3AED", "#F5F3FF"),
            ("#D97706", "#FFFBEB"), ("#DB2777", "#FDF2F8"), ("#0891B2", "#ECFEFF"),
        };
    }
}
