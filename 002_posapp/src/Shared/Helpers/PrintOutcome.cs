using pos_app.Shared.Helpers.Printing;
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// النتيجة النهائية للطباعة
    /// </summary>
    public enum PrintOutcome { Printed, Cancelled, NoPrinter, NotReady, NoResponse, Failed }

    /// <summary>
    /// سياق الطباعة: يدوية أو بعد حفظ فاتورة أو مرتجع
    /// </summary>
    public enum PrintContext { Manual, SavedSale, SavedReturn }

    /// <summary>
    /// قاعدة اختيار الطابعة
    /// </summary>
    public enum PrinterRule
    {
        /// <summary>الطابعة المسمّاة فقط</summary>
        Named,
        /// <summary>المسمّاة، وإلا الطابعة الافتراضية</summary>
        NamedOrDefault,
        /// <summary>المسمّاة، وإلا سؤال المستخدم</summary>
        NamedOrAsk,
        /// <summary>سؤال المستخدم دائماً</summary>
        Ask,
        /// <summary>طباعة حرارية للكروت</summary>
        CardThermal,
    }
}

namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>
    /// اختيار أعمدة التقرير قبل الطباعة
    /// </summary>
    public interface IReportColumnsChoice
    {
        /// <summary>الأعمدة المتاحة للاختيار</summary>
        IReadOnlyList<ReportColumnChoice> Columns { get; }

        /// <summary>بناء محتوى المعاينة بالأعمدة الحالية</summary>
        ReportPreviewContent Build();

        /// <summary>يُطلق عند تغيّر الاختيار</summary>
        event EventHandler Changed;
    }
}
