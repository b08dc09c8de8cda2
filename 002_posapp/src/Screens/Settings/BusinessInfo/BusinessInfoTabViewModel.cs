/*
 * Edits the single company-settings row. Loading reads the first row without tracking, fills the
 * name and address, and splits the comma-separated phones into PhoneNumbers. FillPhoneSlots then
 * copies those phones into six on-screen slots, and the logo bytes are decoded into a frozen
 * bitmap. Saving checks the name, takes a snapshot of the visible slot texts, reads the first row
 * again with tracking, and updates it or inserts a new one. The phones are joined with commas and
 * the logo bytes are written as they are. The Save command stays unavailable until loading has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Settings.BusinessInfo
{
    /// <summary>
    /// خانة هاتف واحدة — مرئيّة أو مخفيّة.
    /// </summary>
    public class PhoneSlot : BaseViewModel
    {
        private string _text = string.Empty;
        private bool _isVisible;

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        /// <summary>
        /// Visibility is bound to the slot's text box. Hidden slots never reach the save, even if
        /// they still hold text.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }
    }

    public class BusinessInfoTabViewModel : BaseViewModel
    {
        private readonly AppDbContext _context;
        private bool _loaded;
        private string _companyName = string.Empty;

        public string CompanyName
        {
            get => _companyName;
            set
            {
                // The error is cleared only by a non-blank value. Typing a blank name does not set
                // the error; only SaveAsync does that.
                if (SetProperty(ref _companyName, value) && !string.IsNullOrWhiteSpace(value))
                    CompanyNameError = string.Empty;
            }
        }

        public const string NameRequiredMessage = "اكتب اسم المحل";
        private string _companyNameError = string.Empty;

        public string CompanyNameError
        {
            get => _companyNameError;
            private set
            {
                // HasCompanyNameError is derived from the error text, so it is raised whenever the
                // text changes.
                if (SetProperty(ref _companyNameError, value))
                    OnPropertyChanged(nameof(HasCompanyNameError));
            }
        }

        public bool HasCompanyNameError => _companyNameError.Length > 0;

        private string _address = string.Empty;
        private string _newPhone = string.Empty;
        private BitmapImage _logoImage;

        public string Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        public string NewPhone
        {
            get => _newPhone;
            set => SetProperty(ref _newPhone, value);
        }

        /// <summary>
        /// Holds the phones parsed at load time. FillPhoneSlots copies them into PhoneSlots, and
        /// saving reads the slots, then any phones past the sixth from this list.
        /// </summary>
        public ObservableCollection<string> PhoneNumbers { get; } = new();

        /// <summary>
        /// ستّ خانات للهواتف، الأولى منها مرئيّة من البداية.
        /// </summary>
        public IReadOnlyList<PhoneSlot> PhoneSlots { get; } =
            Enumerable.Range(0, 6).Select(i => new PhoneSlot { IsVisible = i == 0 }).ToArray();
        public ICommand ShowNextPhoneCommand { get; }

        /// <summary>
        /// True while at least one of the six slots is hidden. Once all six are shown it turns
        /// false, which disables the add button.
        /// </summary>
        public bool CanShowNextPhone => PhoneSlots.Any(slot => !slot.IsVisible);

        private void ShowNextPhone()
        {
            // Reveals the lowest-index hidden slot.
            var slot = PhoneSlots.FirstOrDefault(s => !s.IsVisible);
            if (slot != null) slot.IsVisible = true;
            // CanShowNextPhone is computed and the slots do not notify the view model, so the
            // change is raised here by hand.
            OnPropertyChanged(nameof(CanShowNextPhone));
        }

        private void FillPhoneSlots()
        {
            for (int i = 0; i < PhoneSlots.Count; i++)
            {
                // With 3 stored phones, slots 0–2 are filled and visible and slots 3–5 are empty
                // and hidden. With no phones, only slot 0 is visible and it is empty. Phones past
                // the sixth stay in PhoneNumbers but get no slot.
                PhoneSlots[i].Text = i < PhoneNumbers.Count ? PhoneNumbers[i] : string.Empty;
                PhoneSlots[i].IsVisible = i == 0 || i < PhoneNumbers.Count;
            }
            OnPropertyChanged(nameof(CanShowNextPhone));
        }

        public BitmapImage LogoImage
        {
            get => _logoImage;
            set
            {
                // Raises HasLogo as well, because the image and the remove button are bound to it.
                if (SetProperty(ref _logoImage, value))
                    OnPropertyChanged(nameof(HasLogo));
            }
        }

        public bool HasLogo => _logoImage != null;

        public ICommand SelectLogoCommand { get; }
        public ICommand RemoveLogoCommand { get; }
        public ICommand AddPhoneCommand { get; }
        public ICommand RemovePhoneCommand { get; }
        public ICommand SaveCommand { get; }

        public BusinessInfoTabViewModel(AppDbContext context)
        {
            _context = context;

            SelectLogoCommand = new RelayCommand(_ => SelectLogo());
            RemoveLogoCommand = new RelayCommand(_ => RemoveLogo());
            AddPhoneCommand = new RelayCommand(_ => AddPhone());
            RemovePhoneCommand = new RelayCommand(param => RemovePhone(param as string));
            // canExecute returns _loaded, so Save stays unavailable until LoadDataAsync completes.
            // If loading throws, _loaded stays false.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => _loaded);
            ShowNextPhoneCommand = new RelayCommand(_ => ShowNextPhone());

            // Started from the constructor without awaiting. Because it is async void, its errors
            // are caught and shown inside the method.
            LoadDataAsync();
        }

        private async void LoadDataAsync()
        {
            try
            {
                // Read without tracking because this copy is only displayed. SaveAsync queries the
                // row again with tracking.
                var settings = await _context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                if (settings != null)
                {
                    CompanyName = settings.CompanyName ?? string.Empty;
                    Address = settings.Address ?? string.Empty;

                    if (!string.IsNullOrEmpty(settings.Phones))
                    {
                        // Empty pieces are dropped and the rest are trimmed, so "a,,b" loads as a
                        // and b.
                        var phones = settings.Phones.Split(',', StringSplitOptions.RemoveEmptyEntries);
                        foreach (var phone in phones)
                            PhoneNumbers.Add(phone.Trim());
                    }

                    if (settings.Logo != null && settings.Logo.Length > 0)
                    {
                        // The raw bytes are kept so that saving writes back the stored logo
                        // exactly, not a re-encoded bitmap.
                        _logoBytes = settings.Logo;
                        LogoImage = ByteArrayToImage(settings.Logo);
                    }
                }

                // Runs even when no row exists, so the first slot always appears.
                FillPhoneSlots();
                _loaded = true;
                // Asks WPF to re-run CanExecute, which lets the Save button become enabled now
                // that _loaded is true.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ في تحميل البيانات: {ex.Message}",
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddPhone()
        {
            if (!string.IsNullOrWhiteSpace(NewPhone))
            {
                PhoneNumbers.Add(NewPhone.Trim());
                NewPhone = string.Empty;
            }
        }

        private void RemovePhone(string phone)
        {
            if (phone != null)
                PhoneNumbers.Remove(phone);
        }

        private void SelectLogo()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp|All Files|*.*",
                Title = "اختر شعار الشركة"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Both a failed file read and an undecodable image land in the catch below and
                    // are reported.
                    _logoBytes = File.ReadAllBytes(openFileDialog.FileName);
                    LogoImage = ByteArrayToImage(_logoBytes);
                }
                catch (Exception ex)
                {
                    DialogHelper.SafeShow($"خطأ في تحميل الصورة: {ex.Message}",
                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private byte[] _logoBytes;

        private void RemoveLogo()
        {
            // Clearing the bytes too means the next save writes a null Logo.
            _logoBytes = null;
            LogoImage = null;
        }

        private async Task SaveAsync()
        {
            // A blank or whitespace-only name stops the save and shows the required-name message.
            if (string.IsNullOrWhiteSpace(CompanyName))
            {
                CompanyNameError = NameRequiredMessage;
                return;
            }

            CompanyNameError = string.Empty;

            // لقطة في خيط الواجهة قبل الانتظار، فلا تتغيّر الخانات أثناء الحفظ.
            var phoneSnapshot = PhoneSlots.Where(s => s.IsVisible).Select(s => s.Text)
                .Concat(PhoneNumbers.Skip(PhoneSlots.Count)).ToArray();

            try
            {
                // Tracked query, so changes to an existing row are picked up by SaveChangesAsync.
                // Only the first row is used.
                var settings = await _context.CompanySettings.FirstOrDefaultAsync();
                string companyName = CompanyName;

                // ترتيب الخانات على الشاشة هو ترتيب الحفظ.
                var phones = phoneSnapshot.Select(t => t.Trim()).Where(s => s.Length > 0).ToArray();
                // The visible slots " 0550 ", "" and "0660" are saved as "0550,0660". A comma
                // typed inside a number becomes a separator when it is loaded back.
                string phonesString = string.Join(",", phones);

                // Inserts the row on the first save and updates it afterwards.
                if (settings == null)
                {
                    settings = new CompanySettings
                    {
                        CompanyName = companyName,
                        Address = Address ?? string.Empty,
                        Phones = phonesString,
                        Logo = _logoBytes
                    };
                    _context.CompanySettings.Add(settings);
                }
                else
                {
                    settings.CompanyName = companyName;
                    settings.Address = Address ?? string.Empty;
                    settings.Phones = phonesString;
                    settings.Logo = _logoBytes;
                }

                // Database errors from the write are caught below and shown as a message.
                await _context.SaveChangesAsync();

                DialogHelper.ShowSuccess("تم حفظ البيانات بنجاح");
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ في حفظ البيانات: {ex.Message}",
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private BitmapImage ByteArrayToImage(byte[] imageData)
        {
            // Empty or missing data returns null, which hides the logo.
            if (imageData == null || imageData.Length == 0)
                return null;

            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(imageData))
            {
                stream.Position = 0;
                bitmap.BeginInit();
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad decodes the whole stream during EndInit, which allows the stream to be
                // disposed right after the using block.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            // Freezing makes the bitmap immutable and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
