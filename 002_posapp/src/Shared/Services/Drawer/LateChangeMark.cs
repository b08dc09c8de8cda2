/*
 * Holds one shift's tally of late changes: the corrections (Count, HasCorrection, CorrectionTotal)
 * and the document edits, added together by Total for the chip.
 */
using System;
using System.Collections.Generic;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Services.Drawer;

/// <summary>
/// What changed on a shift after its close: the corrections counted against it, whether
/// any exists and their total, plus the document edits and the keys of the changes behind them.
/// </summary>
public sealed record LateChangeMark(int Count, bool HasCorrection, decimal CorrectionTotal)
{
    /// <summary>
    /// Defaults to 0 when not set, so Total then equals Count.
    /// </summary>
    public int Edits { get; init; }

    public IReadOnlyList<ChangeKey> Keys { get; init; } = Array.Empty<ChangeKey>();

    /// <summary>Corrections and edits together — the number the chip shows.</summary>
    public int Total => Count + Edits;
}
