/*
 * Shows the stocktake close summary and collects the decision for items that were not counted. The
 * window builds a CloseAuditDialogViewModel from a StocktakeCloseSummary, and the view model
 * formats each figure through StocktakeProgressRules and StocktakeProductLine. Confirm closes with
 * true and cancel with false; afterwards the caller reads ZeroRemaining and WantsRecount. A click
 * on the background does not close the window.
 */
using System;
using System.Windows;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// نافذة إغلاق الجرد — لوحة تعرض نتيجة الجرد قبل إغلاقه.
    /// </summary>
    public partial class CloseAuditDialog : BaseResponsiveDialog
    {
        private readonly CloseAuditDialogViewModel? _vm;

        /// <summary>
        /// لمحلّل الـXAML فقط — النافذة لا تُفتح إلّا بملخص الجرد.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public CloseAuditDialog()
        {
            InitializeComponent();
        }

        public CloseAuditDialog(StocktakeCloseSummary summary)
        {
            InitializeComponent();
            _vm = new CloseAuditDialogViewModel(summary);
            DataContext = _vm;

            // التركيز على «أغلق الجرد».
            Loaded += (_, _) => ConfirmButton.Focus();
        }

        /// <summary>
        /// Lets the caller read WantsRecount and Summary after closing. It is null when the
        /// parameterless constructor was used.
        /// </summary>
        public CloseAuditDialogViewModel? ViewModel => _vm;

        /// <summary>
        /// الحالة المختارة للمنتجات التي لم تُعدّ.
        /// </summary>
        public bool ZeroRemaining => _vm?.ZeroRemaining ?? false;

        protected override void OnBackgroundClick()
        {
            // الخلفية لا تُغلق النافذة دون قرار.
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            SafeClose(true);
        }

        /// <summary>
        /// When merged items still await a recount, cancelling records a request to go back and
        /// count them, matching the cancel caption.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_vm?.HasMergedUnrecounted ?? false)
                _vm.WantsRecount = true;
            SafeClose(false);
        }
    }

    /// <summary>
    /// حالة عرض نافذة إغلاق الجرد.
    /// </summary>
    public sealed class CloseAuditDialogViewModel : BaseViewModel
    {
        public CloseAuditDialogViewModel(StocktakeCloseSummary summary)
        {
            Summary = summary;
        }

        public StocktakeCloseSummary Summary { get; }

        public string Title => StocktakeProgressRules.CloseTitle(Summary.AuditName);
        public string CountedText => StocktakeProgressRules.N(Summary.CountedItems);
        /// <summary>
        /// The denominator comes from TotalOf over the counted and remaining items.
        /// </summary>
        public string CountedOfText => "من " + StocktakeProgressRules.N(
            StocktakeProgressRules.TotalOf(Summary.CountedItems, Summary.Remaining)) + " منتجاً";
        public string KindsText =>
            $"ناقص {StocktakeProgressRules.N(Summary.DeficitItems)} · زائد {StocktakeProgressRules.N(Summary.SurplusItems)} · مطابق {StocktakeProgressRules.N(Summary.MatchedItems)}";
        public string ResultText => StocktakeProgressRules.ResultText(Summary.NetValue);
        /// <summary>
        /// ResultKind is derived from the same net value as ResultText, so both describe the same
        /// result.
        /// </summary>
        public int ResultKind => StocktakeProgressRules.ResultKind(Summary.NetValue);
        public string RemainingText => StocktakeProgressRules.N(Summary.Remaining);
        public string RemainingValueText => "قيمتها في النظام " + StocktakeProgressRules.Money(Summary.RemainingValue);
        /// <summary>
        /// Controls whether the keep-or-zero choice is visible. With nothing remaining the choice
        /// stays hidden and ZeroRemaining keeps its default of false.
        /// </summary>
        public bool HasRemaining => Summary.Remaining > 0;
        public bool HasCounts => Summary.CountedItems > 0;

        public string Question => "ماذا نفعل بالمنتجات التي لم تُعدّ؟";
        public string KeepTitle => "اتركها كما هي في النظام";
        public string KeepHint => "الأنسب حين جُرد جزءٌ من المحل فقط (رفٌّ أو مخزن)";
        public string ZeroTitle => "اعتبرها صفراً — لم تُوجد في المحل";
        public string ZeroHint => StocktakeProgressRules.ZeroRemainingHint
            (Summary.Remaining, Summary.RemainingValue);

        /// <summary>
        /// With no unrecounted merged items, the caption offers close-and-print when anything was
        /// counted and plain close otherwise. With such items it becomes close-anyway, with print
        /// added only when there are counts.
        /// </summary>
        public string ConfirmText => !HasMergedUnrecounted
            ? (HasCounts ? "أغلق الجرد واطبع النتيجة" : "أغلق الجرد")
            : "أغلق على أي حال" + (HasCounts ? " واطبع النتيجة" : string.Empty);

        public string FootNote => "الجرد المغلق يختفي من الهواتف ولا يقبل عدّاً جديداً — ويمكن فتحه ثانيةً من زرّ «فتح الجرد»";

        public bool HasMergedUnrecounted => Summary.MergedUnrecounted.Count > 0;

        public string MergedText => HasMergedUnrecounted
            ? StocktakeProductLine.CloseMergedText(Summary.MergedUnrecounted)
            : string.Empty;

        public string CancelText => HasMergedUnrecounted ? "ارجع لعدّها" : "إلغاء";

        public bool WantsRecount { get; set; }

        /// <summary>
        /// ZeroRemaining and KeepRemaining share this one field, so the two radio buttons are
        /// always opposite and changing either notifies both.
        /// </summary>
        private bool _zeroRemaining;
        /// <summary>اختياره على الشاشة؛ الإبقاء هو الافتراضي.</summary>
        public bool ZeroRemaining
        {
            get => _zeroRemaining;
            set
            {
                if (SetProperty(ref _zeroRemaining, value))
                    OnPropertyChanged(nameof(KeepRemaining));
            }
        }

        public bool KeepRemaining
        {
            get => !_zeroRemaining;
            set => ZeroRemaining = !value;
        }
    }
}
