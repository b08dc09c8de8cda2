/*
 * A supplier account in Suppliers with its running balance.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class Supplier : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public decimal Balance { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }


        private bool _isSelected;
        /// <summary>Ticked in the list for a bulk action.</summary>
        [NotMapped]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>Set by the list when nothing stops deleting the account.</summary>
        [NotMapped]
        public bool CanBeDeleted { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
