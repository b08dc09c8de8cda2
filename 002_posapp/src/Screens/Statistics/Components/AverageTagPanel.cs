/*
 * Holds the chart's average tags. Every child is laid over the full chart area, aligned by its own
 * alignment, so the tags sit on top of the bars.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Statistics.Components
{
    public class AverageTagPanel : Grid
    {
    }
}
