namespace LevelPoise.Core;

/// <summary>
/// The worker thread counts the program offers and uses.
/// </summary>
public static class ThreadCount
{
    /// <summary>The machine's processor count.</summary>
    public static int Max { get; } = Environment.ProcessorCount;

    /// <summary>
    /// Every count from MinThreads up to MaxThreadsListedAll, then steps of ThreadOptionStep, and
    /// Max itself; none above Max. With 20 processors: 1 to 8, 12, 16, 20.
    /// </summary>
    public static IReadOnlyList<int> Options { get; } = BuildOptions();

    public static int Clamp(int threads) => Math.Clamp(threads, LevelPoiseConstants.Threads.MinThreads, Max);

    /// <summary>The option nearest to <paramref name="threads"/>; on a tie the smaller one.</summary>
    public static int Snap(int threads) => Options.MinBy(option => Math.Abs((long)option - threads));

    private static int[] BuildOptions()
    {
        var options = new SortedSet<int> { Max };
        for (var count = LevelPoiseConstants.Threads.MinThreads;
             count <= Max;
             count += count < LevelPoiseConstants.Threads.MaxThreadsListedAll ? 1 : LevelPoiseConstants.Threads.ThreadOptionStep)
        {
            options.Add(count);
        }
        return [.. options];
    }
}
