/*
 * Adds a new branch or renames or deletes an existing one through IBranchService, and reports the
 * outcome to the opener through DialogResult and SavedBranch. The parameterless constructor
 * resolves the service and sets up add mode. The Branch constructor chains to it first, then
 * switches the title, fills in the name and reveals the delete button. Save chooses add or update
 * by whether a branch was passed in, disables its button while the call runs, and re-enables it on
 * any failure so the user can retry.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Inventory
{
    /// <summary>
    /// حوار إضافة/تعديل فرع
    /// </summary>
    public partial class BranchDialog : BaseResponsiveDialog
    {
        private readonly IBranchService _branchService;
        /// <summary>
        /// Null means add mode. Only the editing constructor sets it, and it decides whether save
        /// adds or updates and whether delete does anything.
        /// </summary>
        private Branch? _existingBranch;

        /// <summary>
        /// الفرع المحفوظ (للإضافة أو التعديل)
        /// </summary>
        public Branch? SavedBranch { get; private set; }

        /// <summary>
        /// إنشاء حوار لإضافة فرع جديد
        /// </summary>
        public BranchDialog()
        {
            InitializeComponent();

            // Resolved through the scope tied to this window. A missing registration fails
            // construction at once, and so does a service of another type, because the as cast
            // then yields null.
            _branchService = WindowServiceScope.For(this).GetService(typeof(IBranchService)) as IBranchService
                ?? throw new Exception("BranchService is not registered");

            TitleLabel.Text = "إضافة فرع جديد";
        }

        /// <summary>
        /// إنشاء حوار لتعديل فرع موجود
        /// </summary>
        public BranchDialog(Branch branch) : this()
        {
            // Chaining to this() runs InitializeComponent and resolves the service first, so the
            // controls assigned below already exist.
            _existingBranch = branch;
            TitleLabel.Text = "تعديل الفرع";
            BranchNameTextBox.Text = branch.Name;
            DeleteButton.Visibility = Visibility.Visible;
        }

        private void BranchNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only text keeps save disabled. For example, "  " disables it
            // while " A " enables it; trimming happens only at save time.
            SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(BranchNameTextBox.Text);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so surrounding spaces are never stored. The guard below still catches a
            // blank name if the handler is reached while the box is blank.
            var name = BranchNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                DialogHelper.ShowWarning("يرجى إدخال اسم الفرع", "تحذير");
                BranchNameTextBox.Focus();
                return;
            }

            // Disabled during the await so a second click can't send a duplicate add or update.
            // Every failure path below re-enables it; success closes the dialog instead.
            SaveButton.IsEnabled = false;
            var previousName = _existingBranch?.Name;

            try
            {
                if (_existingBranch == null)
                {
                    // إضافة فرع جديد
                    var branch = new Branch { Name = name };
                    // SavedBranch is the same instance passed to AddAsync, so the caller receives
                    // whatever state the service leaves on it.
                    var (success, message) = await _branchService.AddAsync(branch);

                    if (success)
                    {
                        SavedBranch = branch;
                        DialogHelper.ShowSuccess(message, "نجح");
                        // Setting DialogResult makes ShowDialog return true to the opener, which
                        // uses that to reload its list.
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        DialogHelper.ShowError(message, "خطأ");
                        SaveButton.IsEnabled = true;
                    }
                }
                else
                {
                    // تعديل فرع موجود
                    _existingBranch.Name = name;
                    // The new name is assigned to the passed-in instance itself, so the caller's
                    // object carries it before the service responds.
                    var (success, message) = await _branchService.UpdateAsync(_existingBranch);

                    if (success)
                    {
                        SavedBranch = _existingBranch;
                        DialogHelper.ShowSuccess(message, "نجح");
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        _existingBranch.Name = previousName!;
                        DialogHelper.ShowError(message, "خطأ");
                        SaveButton.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown here rather than rethrown, because an exception leaving an
                // async void handler has no awaiting caller.
                if (_existingBranch != null)
                    _existingBranch.Name = previousName!;
                DialogHelper.ShowError("خطأ: " + ex.Message, "خطأ");
                SaveButton.IsEnabled = true;
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only edit mode shows the delete button; this guard covers a call in add mode.
            if (_existingBranch == null)
                return;

            var confirmed = DialogHelper.ConfirmDestructive(
                $"هل تريد حذف الفرع \"{_existingBranch.Name}\"؟",
                "تأكيد الحذف",
                "حذف الفرع");

            // Declining the confirmation returns with nothing changed.
            if (!confirmed)
                return;

            try
            {
                var (success, message) = await _branchService.DeleteAsync(_existingBranch.Id);

                if (success)
                {
                    DialogHelper.ShowSuccess(message, "نجح");
                    // A successful delete also returns true while leaving SavedBranch null, so
                    // DialogResult alone does not tell delete from save.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // On failure the dialog stays open and the branch is kept.
                    DialogHelper.ShowError(message, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ: " + ex.Message, "خطأ");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the opener nothing changed, so it skips reloading.
            DialogResult = false;
            Close();
        }
    }
}
