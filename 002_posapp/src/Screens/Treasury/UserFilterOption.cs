/*
 * Holds one entry of a user filter list: a nullable user id, the text shown for it, a stopped flag
 * and an open note, with both strings defaulting to empty rather than null.
 */
using pos_app;
using pos_app.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Screens.Treasury.Dialogs;
using System.ComponentModel;
using System.Windows.Controls;
using pos_app.Models;
using pos_app.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Treasury
{
    public class UserFilterOption
    {
        public int? UserId { get; set; }
        public string DisplayName { get; set; } = "";
        public bool IsStopped { get; set; }
        public string OpenNote { get; set; } = "";
    }
}
