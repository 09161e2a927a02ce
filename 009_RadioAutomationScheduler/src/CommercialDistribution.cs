/*
 * Turns a daily insertion count into start times: windows share the count in proportion to their
 * length, each share sits at midpoints of equal sub-intervals, and the times come back sorted.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

public static class CommercialDistribution
{
    public static IReadOnlyList<TimeSpan> Spread(IReadOnlyList<TimeWindow> windows, int insertionsPerDay)
    {
        if (insertionsPerDay <= 0)
            return Array.Empty<TimeSpan>();

        var wins = windows.Where(w => w.To > w.From).ToList();
        if (wins.Count == 0)
            return Array.Empty<TimeSpan>();

        var totalMinutes = wins.Sum(w => (w.To - w.From).TotalMinutes);
        var exact = wins.Select(w =>
            insertionsPerDay * (w.To - w.From).TotalMinutes / totalMinutes).ToArray();
        var counts = exact.Select(e => (int)Math.Floor(e)).ToArray();

        var allocated = counts.Sum();
        // Flooring leaves a shortfall that goes to windows with the largest fractional parts; e.g.
        // 4 insertions over 120- and 60-minute windows give 2.67 and 1.33, floored to 2 and 1, so
        // the first window gets 3.
        var order = Enumerable.Range(0, wins.Count)
            .OrderByDescending(i => exact[i] - counts[i])
            .ToList();

        int k = 0;
        while (allocated < insertionsPerDay)
        {
            counts[order[k % order.Count]]++;
            allocated++;
            k++;
        }

        var result = new List<TimeSpan>();
        for (int i = 0; i < wins.Count; i++)
        {
            var c = counts[i];
            if (c == 0)
                continue;

            var from = wins[i].From;
            var lenMin = (wins[i].To - wins[i].From).TotalMinutes;
            // Three insertions in a 120-minute window land at 20, 60 and 100 minutes after its
            // start.
            for (int j = 0; j < c; j++)
                result.Add(from + TimeSpan.FromMinutes(lenMin * (j + 0.5) / c));
        }

        result.Sort();
        return result;
    }
}
