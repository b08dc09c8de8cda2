/*
 * Edits a category name. It shows the current name selected for overtyping, rejects blank input
 * with an inline error, and on save exposes the trimmed name through CategoryName, with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// حوار إعادة تسمية تصنيف.
    /// </summary>
    public partial class CategoryEditDialog : Window
    {
        public string CategoryName { get; private set; } = string.Empty;

        /// <summary>للمصمّم فقط.</summary>
        [Obsolete("XAML self-test only")]
        public CategoryEditDialog() { InitializeComponent(); }

        public CategoryEditDialog(string currentName)
        {
            InitializeComponent();
            // A null current name starts the box empty.
            NameTextBox.Text = currentName ?? string.Empty;
            Loaded += (_, _) => { NameTextBox.Focus(); NameTextBox.SelectAll(); };
        }

        /// <summary>
        /// Any key hides a shown error; the text is not checked again until Save.
        /// </summary>
        private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // امسح رسالة الخطأ عند بدء الكتابة.
            if (ErrorText.Visibility == Visibility.Visible)
                ErrorText.Visibility = Visibility.Collapsed;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, so "  a b  " is returned as "a b". Input that is only whitespace keeps the
            // dialog open and shows the error.
            var name = (NameTextBox.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                ErrorText.Text = "يَجِب إدخال اسم التَّصنيف";
                ErrorText.Visibility = Visibility.Visible;
                NameTextBox.Focus();
                return;
            }

            CategoryName = name;
            // CategoryName is set before DialogResult, so a caller reading it after a true result
            // gets the new name.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
