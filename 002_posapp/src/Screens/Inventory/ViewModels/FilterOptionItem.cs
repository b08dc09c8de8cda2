/*
 * One checkable entry in a filter list, pairing a fixed id, label and item count with a checked
 * state that raises change notification and then the Toggled callback.
 */
using pos_app.Shared.Base;
using pos_app.Screens.Inventory.Components;
using System;
using System.Windows;

namespace pos_app.Screens.Inventory.ViewModels
{
    public sealed class FilterOptionItem : BaseViewModel
    {
        private bool _isChecked;

        /// <summary>
        /// Internal, so only code in this assembly can assign it; it runs after the change
        /// notification.
        /// </summary>
        internal Action? Toggled;

        public FilterOptionItem(string id, string label, int count, bool isChecked, string? groupCaption)
        {
            Id = id; Label = label; Count = count;
            // Written to the field, not IsChecked, so the initial value neither notifies nor
            // invokes Toggled.
            _isChecked = isChecked; GroupCaption = groupCaption;
        }

        public string Id { get; }
        public string Label { get; }
        public int Count { get; }
        /// <summary>
        /// Count 12 gives "(12)".
        /// </summary>
        public string CountText => $"({Count})";
        public string? GroupCaption { get; }
        /// <summary>
        /// A non-null caption marks the first item of a group.
        /// </summary>
        public bool StartsGroup => GroupCaption != null;

        public bool IsChecked
        {
            get => _isChecked;
            // Toggled runs only when SetProperty reports a change, so setting the current value
            // again does nothing.
            set { if (SetProperty(ref _isChecked, value)) Toggled?.Invoke(); }
        }
    }
}
