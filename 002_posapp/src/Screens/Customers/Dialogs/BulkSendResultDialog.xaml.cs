/*
 * Shows live progress of a bulk message send. The sender calls AddSuccess or AddFailure once per
 * recipient, then MarkComplete; each call runs through the window's dispatcher, so it may come
 * from another thread. Every add appends to one of two lists shown side by side and updates the
 * counters and progress bar against the total given at construction. The close button stays
 * disabled until MarkComplete.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace pos_app.Screens.Customers.Dialogs
{
    public partial class BulkSendResultDialog : Window
    {
        /// <summary>
        /// Expected recipient count; a total of 0 leaves the bar at 0 until MarkComplete sets it to
        /// 100.
        /// </summary>
        private int _total;

        public ObservableCollection<SuccessItem> Successes { get; } = new();
        public ObservableCollection<FailureItem> Failures { get; } = new();

        public class SuccessItem
        {
            public string Name { get; set; } = "";
            public string Phone { get; set; } = "";
        }

        public class FailureItem
        {
            public string Name { get; set; } = "";
            public string Phone { get; set; } = "";
            public string Reason { get; set; } = "";
        }

        /// <summary>
        /// This constructor leaves the lists unbound and the total at 0.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public BulkSendResultDialog()
        {
            InitializeComponent();
        }

        public BulkSendResultDialog(int totalToSend)
        {
            InitializeComponent();
            _total = totalToSend;

            // The XAML lists have no ItemsSource binding, so they are attached here.
            SuccessList.ItemsSource = Successes;
            FailureList.ItemsSource = Failures;

            UpdateProgress();
        }

        public void AddSuccess(string name, string phone)
        {
            // Invoke blocks the caller until the row is added and the counters are refreshed.
            Dispatcher.Invoke(() =>
            {
                Successes.Add(new SuccessItem { Name = name, Phone = phone });
                UpdateProgress();
            });
        }

        public void AddFailure(string name, string phone, string reason)
        {
            Dispatcher.Invoke(() =>
            {
                Failures.Add(new FailureItem { Name = name, Phone = phone, Reason = reason });
                UpdateProgress();
            });
        }

        public void MarkComplete()
        {
            Dispatcher.Invoke(() =>
            {
                HeaderTitle.Text = $"اكتمل الإرسال — {Successes.Count} نجح، {Failures.Count} فشل";
                ProgressText.Text = "اكتملت العملية ✓";
                // Sets the bar to 100 even when fewer results than the total arrived.
                ProgressBarMain.Value = 100;
                CloseButton.IsEnabled = true;
            });
        }

        private void UpdateProgress()
        {
            // For example, 3 successes and 1 failure out of 8 show "4 / 8" and a bar at 50.
            int done = Successes.Count + Failures.Count;
            ProgressCount.Text = $"{done} / {_total}";
            SuccessCount.Text = Successes.Count.ToString();
            FailureCount.Text = Failures.Count.ToString();

            if (_total > 0)
                ProgressBarMain.Value = done * 100d / _total;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
