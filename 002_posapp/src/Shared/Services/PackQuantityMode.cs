/*
 * Decides whether stock quantities appear as packs or as pieces and formats them to match. One
 * shared instance raises PropertyChanged for `IsOn` whenever settings change or a Force scope
 * opens or closes, so bound views refresh. The static formatters read `On`, so they follow a
 * forced mode too, and send each quantity to PackQuantity or QuantityDisplay. Force scopes nest:
 * each remembers the forced value it replaced and restores it on dispose, so they must be disposed
 * in reverse order of opening.
 */
using System.ComponentModel;

using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    // The view-layer switch for pack quantities: checks against the settings
    // the caller presents (`Of`), display against the saved settings
    // (`IsOn`, `On`).
    //
    // `Force` puts quantities on screen in a chosen mode until the returned
    // scope is disposed, whatever the saved settings say.
    public sealed class PackQuantityMode : INotifyPropertyChanged
    {
        /// <summary>
        /// Created on first use of the class; the private constructor keeps it the only instance.
        /// </summary>
        public static PackQuantityMode Instance { get; } = new();

        // Set while a `Force` scope is open.
        private bool? _forced;

        private PackQuantityMode()
        {
            // Subscribed once, for the life of the process; it carries no data and just tells
            // bindings to re-read `IsOn`.
            SettingsEvents.SettingsChanged += (_, _) => Notify();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // The forced mode while one is set, otherwise the saved settings.
        public bool IsOn => _forced ?? Of(SettingsService.InventorySection);

        /// <summary>
        /// Goes through the instance so that an open Force scope also governs the static
        /// formatters.
        /// </summary>
        public static bool On => Instance.IsOn;

        // Pack quantities count only while packaging is on AND quantities are
        // counted by the largest packaging. Every caller passes the settings
        // its window presents - a draft before it is saved, the saved settings after.
        public static bool Of(InventorySettings? inventory) =>
            inventory is not null && inventory.EnablePackaging && inventory.QuantityByLargestPackaging;

        /// <summary>
        /// Null settings or a null Inventory section both read as off.
        /// </summary>
        public static bool Of(AppSettings? settings) => Of(settings?.Inventory);
        public static string Text(double pieces, int units, string? boxName = null) =>
            On ? PackQuantity.Text(pieces, units, boxName) : QuantityDisplay.Text(pieces);

        /// <summary>
        /// With pack display off, only a positive quantity gets the "+" when `plus` is set; zero
        /// gets none.
        /// </summary>
        public static string SignedText(double pieces, int units, string? boxName = null, bool plus = false) =>
            On
                ? PackQuantity.SignedText(pieces, units, boxName, plus)
                : (plus && pieces > 0 ? "+" : string.Empty) + QuantityDisplay.Text(pieces);

        // A TOTAL, where `Text` is one line: labelled in pieces while pack
        // quantities are on.
        public static string Total(double pieces) =>
            On ? $"{QuantityDisplay.Text(pieces)} قطعة" : QuantityDisplay.Text(pieces);

        // Everything written below sees the forced state until the returned
        // scope is disposed.
        public static IDisposable Force(bool on) => new Forced(Instance, on);

        private void Notify() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));

        private sealed class Forced : IDisposable
        {
            private readonly PackQuantityMode _mode;
            private readonly bool? _before;

            /// <summary>
            /// Capturing the previous value makes nesting work: inside Force(true), a Force(false)
            /// that is disposed brings back true rather than the saved settings.
            /// </summary>
            public Forced(PackQuantityMode mode, bool on)
            {
                _mode = mode;
                _before = mode._forced;
                mode._forced = on;
                mode.Notify();
            }

            public void Dispose()
            {
                // Restores the captured value, not null, so an outer scope stays in force.
                _mode._forced = _before;
                _mode.Notify();
            }
        }
    }
}
