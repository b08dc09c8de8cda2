/*
 * Dialog that adds a new service or renames an existing one through IServiceManagementService,
 * resolved from the window's service scope. The parameterless constructor does the setup, and the
 * edit constructor chains to it and then switches to edit mode by storing the service. Saving
 * picks add or update by whether a service was stored. On success it exposes the result in
 * SavedService and closes with DialogResult true.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Sales.Dialogs;

public partial class ServiceDialog : BaseResponsiveDialog
{
    private readonly IServiceManagementService _serviceManagementService;
    /// <summary>
    /// Null means add mode; only the edit constructor sets it.
    /// </summary>
    private Service? _existingService;

    public Service? SavedService { get; private set; }

    public ServiceDialog()
    {
        InitializeComponent();

        _serviceManagementService = WindowServiceScope.For(this).GetService<IServiceManagementService>()
            ?? throw new Exception("ServiceManagementService is not registered");
        TitleLabel.Text = "إضافة خدمة جديدة";
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent and resolves the service first, so the controls
    /// exist before the title and name are overwritten; setting the text fires TextChanged, which
    /// enables Save for a non-blank name.
    /// </summary>
    public ServiceDialog(Service service) : this()
    {
        _existingService = service;
        TitleLabel.Text = "تعديل الخدمة";
        ServiceNameTextBox.Text = service.Name;
    }

    private void ServiceNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(ServiceNameTextBox.Text);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = ServiceNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            DialogHelper.ShowWarning("يرجى إدخال اسم الخدمة", "تحذير");
            ServiceNameTextBox.Focus();
            return;
        }

        // Save stays disabled while the call is awaited so a second click cannot submit twice;
        // every failure path turns it back on.
        SaveButton.IsEnabled = false;
        var previousName = _existingService?.Name;

        try
        {
            if (_existingService == null)
            {
                // إضافة جديد
                var newService = new Service { Name = name };
                var (success, message) = await _serviceManagementService.AddServiceAsync(newService);

                if (success)
                {
                    SavedService = newService;
                    DialogHelper.ShowSuccess(message, "نجح");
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
                // تحديث
                _existingService.Name = name;
                // The new name is already written into the caller's Service object before this
                // call, and the previous name is put back if the update fails.
                var (success, message) = await _serviceManagementService.UpdateServiceAsync(_existingService);

                if (success)
                {
                    SavedService = _existingService;
                    DialogHelper.ShowSuccess(message, "نجح");
                    DialogResult = true;
                    Close();
                }
                else
                {
                    _existingService.Name = previousName;
                    DialogHelper.ShowError(message, "خطأ");
                    SaveButton.IsEnabled = true;
                }
            }
        }
        catch (Exception ex)
        {
            if (_existingService != null) _existingService.Name = previousName;
            DialogHelper.ShowError($"خطأ: {ex.Message}", "خطأ");
            SaveButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
