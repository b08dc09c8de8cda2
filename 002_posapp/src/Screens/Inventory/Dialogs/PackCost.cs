/*
 * Converts between a pack's purchase cost and the cost of one piece, rounding to three decimals
 * away from zero. Piece divides the pack cost; FromPiece multiplies back and tries to recover a
 * rounder pack figure that still gives the same three-decimal piece.
 */
using System;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// The pack-cost ↔ piece-cost conversation, in pure language.
///
/// The codebase TRUNCATES these figures (F3..) and the rounding makes the
/// same cost differ across surfaces by a thousandth — packages.csv holds
/// "100, 35.7" where the pack screen had implied exactly 35.7142857 (found:
/// shipping pack costs compared exact cents against the truncated stock
/// cost and failed). The screens now ROUND with AwayFromZero at 3dp, and
/// FromPiece RECOVERS the pack figure the company typed: the shortest 3dp
/// rounding whose division rounds back to the same piece. The stock cost
/// becomes the piece value alone — no pack price rides inside it any more.
/// </summary>
public static class PackCost
{
    /// <summary>
    /// units &lt;= 1 returns the cost as it is, which also avoids dividing by zero.
    /// </summary>
    public static decimal Piece(decimal packCost, int units) =>
        units <= 1 ? packCost : packCost / units;

    public static decimal FromPiece(decimal pieceCost, int units)
    {
        if (units <= 1)
            return Math.Round(pieceCost, 3, MidpointRounding.AwayFromZero);
        var naive = Math.Round(pieceCost * units, 3, MidpointRounding.AwayFromZero);
        if (pieceCost <= 0) return naive;
        var pieceR = Math.Round(pieceCost, 3, MidpointRounding.AwayFromZero);
        // A piece cost with more than three decimals is multiplied out without any recovery.
        if (pieceR != pieceCost) return naive; // already an exported figure — arithmetic only
        // Tries 0, then 1, then 2 decimals, shortest first. Example: a piece cost of 0.357 with 7
        // units gives naive 2.499. The candidate 2 divides back to 0.286, which fails, and 2.5
        // divides back to 0.357, so 2.5 is returned.
        for (int dec = 0; dec <= 2; dec++)
        {
            var candidate = Math.Round(naive, dec, MidpointRounding.AwayFromZero);
            if (candidate == naive) return naive;
            if (Math.Round(candidate / units, 3, MidpointRounding.AwayFromZero) == pieceR)
                return candidate;
        }
        return naive;
    }
}
