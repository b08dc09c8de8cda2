namespace pos_app.Shared.Dialogs.DocumentChanges;

/// <summary>
/// نصّ منطقة التفاصيل في سجلّ التغييرات مع لوني خلفيته وحبره.
/// </summary>
public sealed record ChangeLogArea(string Text, string Background, string Foreground);
