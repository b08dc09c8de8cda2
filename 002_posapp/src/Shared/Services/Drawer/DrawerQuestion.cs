using System.Collections.Generic;

namespace pos_app.Shared.Services.Drawer;

/// <summary>
/// The Sale window's second question, as pure DATA the dialog renders and tests read.
///
/// The question is asked only when the correction touches a CLOSED session
/// (<see cref="DrawerRules.QuestionFor"/>). "No" offers an equally-labelled button
/// ("لا، تصحيح فقط").
///
/// Owners come with their Id so the dialog returns a typed <see cref="DrawerChoice"/>
/// instead of a stringly-typed result the window would have to re-parse; the named
/// account "مدير النظام" is the explicit null.
/// </summary>
public sealed record DrawerQuestion(
    string Caption,
    string Question,
    string YesLabel,
    string YesHint,
    string NoLabel,
    string NoHint,
    IReadOnlyList<DrawerOwner> Owners,
    int? DefaultOwnerId)
{
    /// <summary>
    /// The owners radio shows when there's a choice: more than one named drawer.
    /// </summary>
    public bool AsksDrawer => Owners.Count > 1;
}
