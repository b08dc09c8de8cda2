/*
 * Holds the form state for recording an oil change on a customer's vehicle and works out the
 * next-due odometer reading from the current reading and the service interval. The setters also
 * notify the computed properties that depend on them, so the bound view refreshes the next-due
 * value and the unit labels whenever the odometer, the interval or either unit choice changes.
 * SetLastChange loads a previous record into read-only display fields and may prefill the interval
 * and the odometer unit. HasData gates saving, and Reset returns every field to its default.
 */
using System.Collections.ObjectModel;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.Sales
{
 public class OilChangeFormViewModel : BaseViewModel
 {
 private string _vehicleName = string.Empty;
 private Vehicle? _selectedVehicle; private string _currentOdometer = string.Empty; private string _oilChangeInterval = string.Empty;
 private bool _changedOilFilter; private bool _changedAirFilter; private bool _hasLastChange; private string _lastChangeDateText = string.Empty; private string _lastChangeOdometerText = string.Empty; private string _lastChangeNextText = string.Empty; private bool _lastChangedOilFilter; private bool _lastChangedAirFilter;
 // Units: default Kilometers
 private bool _isKilometers = true; private bool _isIntervalKilometers = true;
 // Track selected customer for this oil change request
 private int? _oilChangeCustomerId;
 public int? OilChangeCustomerId { get => _oilChangeCustomerId; set => SetProperty(ref _oilChangeCustomerId, value); }

 private string _oilChangeCustomerName = string.Empty;
 public string OilChangeCustomerName { get => _oilChangeCustomerName; set => SetProperty(ref _oilChangeCustomerName, value); }
 

 public ObservableCollection<Vehicle> CustomerVehicles { get; } = new();
 

 /// <summary>
 /// Picking a vehicle copies its name into VehicleName, but setting null leaves the existing name
 /// in place, so clearing the form must also clear VehicleName, as Reset does.
 /// </summary>
 public Vehicle? SelectedVehicle { get => _selectedVehicle; set { if (SetProperty(ref _selectedVehicle, value) && value != null) { VehicleName = value.Name; } } }
 public string VehicleName { get => _vehicleName; set => SetProperty(ref _vehicleName, value); }
 public string CurrentOdometer
 {
 get => _currentOdometer;
 set
 {
 if (SetProperty(ref _currentOdometer, value))
 {
 OnPropertyChanged(nameof(NextChangeOdometerDisplay));
 }
 }
 }
 public string OilChangeInterval
 {
 get => _oilChangeInterval;
 set
 {
 if (SetProperty(ref _oilChangeInterval, value))
 {
 OnPropertyChanged(nameof(NextChangeOdometerDisplay));
 }
 }
 }
 /// <summary>
 /// Returns empty unless the odometer and the interval both parse as positive integers; otherwise
 /// the interval is converted into the odometer's unit and added. Example: an odometer of 50000 in
 /// km with an interval of 5000 in miles gives 5000 × 1.609344 = 8046.72, rounded to 8047, so the
 /// display shows 58047.
 /// </summary>
 public string NextChangeOdometerDisplay
 {
 get
 {
 if (!int.TryParse(_currentOdometer, out var cur) || cur <=0) return string.Empty;
 if (!int.TryParse(_oilChangeInterval, out var interval) || interval <=0) return string.Empty;
 int intervalInOdometerUnits;
 if (_isKilometers == _isIntervalKilometers)
 {
 intervalInOdometerUnits = interval;
 }
 else if (_isKilometers)
 {
 // odometer is km, interval input is miles -> convert miles → km
 intervalInOdometerUnits = (int)System.Math.Round(interval *1.609344);
 }
 else
 {
 // odometer is miles, interval input is km -> convert km → miles
 intervalInOdometerUnits = (int)System.Math.Round(interval *0.621371);
 }
 return (cur + intervalInOdometerUnits).ToString();
 }
 }

 // Bind IsKilometers/IsMiles together
 public bool IsKilometers
 {
 get => _isKilometers;
 set
 {
 // IsMiles reads the same field, so both unit bindings are notified from here; the IsMiles setter
 // only routes through this property.
 if (SetProperty(ref _isKilometers, value))
 {
 OnPropertyChanged(nameof(IsMiles));
 OnPropertyChanged(nameof(NextChangeOdometerDisplay));
 OnPropertyChanged(nameof(OdometerUnitText));
 }
 }
 }
 public bool IsMiles
 {
 get => !_isKilometers;
 set
 {
 // When user picks Miles, set kilometers to false
 IsKilometers = !value;
 }
 }
 public bool IsIntervalKilometers
 {
 get => _isIntervalKilometers;
 set
 {
 if (SetProperty(ref _isIntervalKilometers, value))
 {
 OnPropertyChanged(nameof(IsIntervalMiles));
 OnPropertyChanged(nameof(NextChangeOdometerDisplay));
 OnPropertyChanged(nameof(IntervalUnitText));
 }
 }
 }
 public bool IsIntervalMiles
 {
 get => !_isIntervalKilometers;
 set
 {
 IsIntervalKilometers = !value;
 }
 }
 /// <summary>
 /// Both labels follow the unit flags, and their change notifications are raised by the
 /// IsKilometers and IsIntervalKilometers setters, not here.
 /// </summary>
 public string OdometerUnitText => _isKilometers ? "كيلو" : "ميل";
 public string IntervalUnitText => _isIntervalKilometers ? "كيلو" : "ميل";
 public bool ChangedOilFilter { get => _changedOilFilter; set => SetProperty(ref _changedOilFilter, value); }
 public bool ChangedAirFilter { get => _changedAirFilter; set => SetProperty(ref _changedAirFilter, value); }

 public bool HasLastChange { get => _hasLastChange; set => SetProperty(ref _hasLastChange, value); }
 public string LastChangeDateText { get => _lastChangeDateText; set => SetProperty(ref _lastChangeDateText, value); }
 public string LastChangeOdometerText { get => _lastChangeOdometerText; set => SetProperty(ref _lastChangeOdometerText, value); }
 public string LastChangeNextText { get => _lastChangeNextText; set => SetProperty(ref _lastChangeNextText, value); }
 public bool LastChangedOilFilter { get => _lastChangedOilFilter; set => SetProperty(ref _lastChangedOilFilter, value); }
 public bool LastChangedAirFilter { get => _lastChangedAirFilter; set => SetProperty(ref _lastChangedAirFilter, value); }

 /// <summary>
 /// Null clears every last-change display field and returns before touching the units or the
 /// interval. A record is shown in its own unit, where "mi" means miles and any other value means
 /// kilometres. A dash stands in when no next reading was stored, and the odometer unit switches to
 /// match the record.
 /// </summary>
 public void SetLastChange(OilChangeRecord? r)
 {
 if (r == null) { HasLastChange = false; LastChangeDateText = string.Empty; LastChangeOdometerText = string.Empty; LastChangeNextText = string.Empty; LastChangedOilFilter = false; LastChangedAirFilter = false; return; }
 var unit = r.DistanceUnit == "mi" ? "ميل" : "كم";
 HasLastChange = true;
 LastChangeDateText = r.CreatedAt.ToString("yyyy-MM-dd");
 LastChangeOdometerText = $"{r.CurrentOdometer} {unit}";
 LastChangeNextText = r.NextChangeOdometer.HasValue ? $"{r.NextChangeOdometer.Value} {unit}" : "—";
 LastChangedOilFilter = r.ChangedOilFilter;
 LastChangedAirFilter = r.ChangedAirFilter;
 // The stored interval is copied only when it is positive and the user has not typed one, so an
 // entry already made is never overwritten.
 if (r.OilChangeInterval.HasValue && r.OilChangeInterval.Value >0 && string.IsNullOrWhiteSpace(_oilChangeInterval))
 {
 OilChangeInterval = r.OilChangeInterval.Value.ToString();
 IsIntervalKilometers = r.DistanceUnit != "mi";
 }
 IsKilometers = r.DistanceUnit != "mi";
 }

 /// <summary>
 /// Only the vehicle name and a positive whole-number odometer are required; the interval and the
 /// filter flags may be left blank.
 /// </summary>
 public bool HasData()
 {
 if (string.IsNullOrWhiteSpace(VehicleName)) return false;
 if (!int.TryParse(CurrentOdometer, out var odo) || odo <=0) return false;
 return true;
 }

 public void Reset()
 {
 // VehicleName is cleared directly because assigning a null SelectedVehicle does not touch it.
 // SetLastChange(null) runs last and leaves the units at the kilometre defaults set just above it.
 VehicleName = string.Empty;
 SelectedVehicle = null;
 CurrentOdometer = string.Empty;
 OilChangeInterval = string.Empty;
 ChangedOilFilter = false;
 ChangedAirFilter = false;
 CustomerVehicles.Clear();
 IsKilometers = true;
 IsIntervalKilometers = true;
 OilChangeCustomerId = null;
 OilChangeCustomerName = string.Empty;
 SetLastChange(null);
 }
 }
}
