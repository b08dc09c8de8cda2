/*
 * A change-log key identifying one change by its stream letter, its id and its time.
 */
namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>مفتاح تغيير واحد في السجل: مجراه ومعرّفه ووقته.</summary>
public readonly record struct ChangeKey(char Stream, long Id, DateTime At)
{
    public const char Edit = 'E';
    public const char Delete = 'D';
    public const char Drawer = 'R';

    public static readonly char[] Streams = [Edit, Delete, Drawer];

    public bool IsNone => Stream == '\0';

    /// <summary>
    /// Whole seconds since DateTime.MinValue with the fraction dropped. For example, 25,000,000
    /// ticks gives 2, so keys compare at one-second resolution.
    /// </summary>
    public long Second => At.Ticks / TimeSpan.TicksPerSecond;

    public static long SecondOf(DateTime at) => at.Ticks / TimeSpan.TicksPerSecond;
}
