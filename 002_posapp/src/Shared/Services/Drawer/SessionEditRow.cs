using System;

namespace pos_app.Shared.Services.Drawer
{
    /// <summary>A recorded session edit: the row's id, the session it changed, when, by whom, and its details.</summary>
    public sealed record SessionEditRow(long Id, int SessionId, DateTime At, string UserName, string Details);
}
