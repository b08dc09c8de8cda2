/*
 * Shows a fixed palette of ten colours as buttons and marks the product's current quick-menu
 * colour with a check mark and a border. A clicked colour is saved through IProductService, keyed
 * by the product's barcode and row number. A successful save updates SelectedColor and closes with
 * DialogResult true. A failure shows an error box and leaves the dialog open. The palette is built
 * in OnDialogInitialized, and marking is queued on the dispatcher until the item containers exist.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System.Windows.Controls;
using System.Windows.Media;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class QuickMenuCustomizationDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Set only by the product constructor; the parameterless constructor leaves this and
        /// _currentColorHex null.
        /// </summary>
        private readonly Product _product;
        private string _currentColorHex;

        /// <summary>
        /// Holds the last saved colour, or the product's stored value if nothing was saved.
        /// </summary>
        public string SelectedColor => _currentColorHex;

        /// <summary>
        /// Every entry must parse with ColorConverter, because LoadColors casts each result
        /// directly to Color.
        /// </summary>
        private static readonly string[] AvailableColors = new string[]
     {
        "#C0392B", // Original
        "#2980B9", // Original
        "#27AE60", // Original
        "#F39C12", // Original
        "#D35400", // Original
        "#8E44AD", // Original
        "#E91E63", // Pink
        "#00ACC1", // Teal
        "#546E7A", // Gray
        "#795548"  // Brown
     };

        [Obsolete("XAML self-test only")]
        public QuickMenuCustomizationDialog()
        {
            InitializeComponent();
        }

        public QuickMenuCustomizationDialog(Product product)
        {
            InitializeComponent();
            _product = product;
            _currentColorHex = product.QuickMenuColor;
        }

        protected override void OnDialogInitialized()
        {
            base.OnDialogInitialized();
            LoadColors();
        }

        private void LoadColors()
        {
            var colors = new ObservableCollection<SolidColorBrush>();

            foreach (var hex in AvailableColors)
            {
                colors.Add(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));
            }

            // The highlight and click code read each colour back from its button's Tag as a
            // SolidColorBrush.
            ColorsItemsControl.ItemsSource = colors;
            HighlightCurrentColor();
        }

        private void HighlightCurrentColor()
        {
            // Item containers are created during layout after ItemsSource is set. Queuing at
            // Loaded priority runs this scan after that, when ContainerFromItem can return them.
            Dispatcher.BeginInvoke(
               new Action(() =>
               {
                   foreach (var item in ColorsItemsControl.Items)
                   {
                       var container = ColorsItemsControl.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.ContentPresenter;
                       if (container != null)
                       {
                           var button = FindVisualChild<Button>(container);
                           if (button != null)
                           {
                               var brush = button.Tag as SolidColorBrush;
                               if (brush != null)
                               {
                                   // Color.ToString gives the #AARRGGBB form, the same form
                                   // ColorButton_Click saves. The comparison ignores case.
                                   bool isCurrent = brush.Color.ToString().Equals(_currentColorHex, StringComparison.OrdinalIgnoreCase);

                                   // The first TextBlock found depth-first inside the button is
                                   // treated as the check mark.
                                   var checkMark = FindVisualChild<TextBlock>(button);
                                   if (checkMark != null)
                                   {
                                       checkMark.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
                                   }

                                   button.BorderBrush = isCurrent
                                       ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                                       : Brushes.Transparent;
                               }
                           }
                       }
                   }
               }),
               System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private async void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is SolidColorBrush brush)
            {
                string newColorHex = brush.Color.ToString();

                // Clicking the colour already saved does nothing and leaves the dialog open.
                if (newColorHex.Equals(_currentColorHex, StringComparison.OrdinalIgnoreCase))
                    return;

                try
                {
                    // A new scope is created for each click and disposed when the try block exits,
                    // after the awaited save.
                    using var scope = App.ServiceProvider.CreateScope();
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                    var (success, message) = await productService.UpdateQuickMenuCustomizationAsync(
                        _product.Barcode,
                        newColorHex,
                        _product.RowNumber);

                    if (success)
                    {
                        // Updated before closing, so SelectedColor gives the caller the newly
                        // saved value.
                        _currentColorHex = newColorHex;
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        DialogHelper.ShowError(message, "خطأ");
                    }
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowError($"خطأ في حفظ اللون: {ex.Message}", "خطأ");
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Depth-first search that checks each child before descending into it. It returns the
        /// first match of type T, or null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;

                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
