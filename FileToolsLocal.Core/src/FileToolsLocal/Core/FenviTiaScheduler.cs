/*
 * Works out when a project's workflow runs next, and lets a runner claim a run that has come due.
 * IsDue only compares the stored NextRunUtc with the current time. CalculateNextRunUtc produces
 * that value: it adds a fixed interval for the hourly, daily and weekly modes and otherwise
 * searches the cron expression through NextCronOccurrenceUtc and ParseField. TryClaimDueAsync
 * joins them: check, take the project's work lock, check again on a fresh load, then advance
 * LastRunUtc and NextRunUtc and save. The saved NextRunUtc is the state every runner shares.
 */
using System.Globalization;

namespace FileToolsLocal.Core;

/// <summary>
/// Schedule arithmetic for a project's workflow. Modes are "Manual" (never due), "Hourly",
/// "Daily", "Weekly" and "Custom", which follows a five-field cron expression
/// (minute hour day-of-month month day-of-week) read in local time.
/// </summary>
public static class FenviTiaScheduler
{
    /// <summary>
    /// A schedule is due only when it is not manual, has a NextRunUtc, and that time has been
    /// reached; equality counts as due. A non-manual schedule whose NextRunUtc is null is never
    /// due, so NextRunUtc must be set, for example with CalculateNextRunUtc, before the first run.
    /// </summary>
    public static bool IsDue(ScheduleSettings schedule, DateTime nowUtc) =>
        schedule is not null
        && !IsManual(schedule)
        && schedule.NextRunUtc is { } next
        && next <= nowUtc;

    /// <summary>The first run after <paramref name="fromUtc"/>, or null for a manual schedule.</summary>
    public static DateTime? CalculateNextRunUtc(ScheduleSettings schedule, DateTime fromUtc)
    {
        if (schedule is null || IsManual(schedule)) return null;
        // Relabels the value as UTC without shifting its clock, so a Local or Unspecified value is
        // read as if its digits were UTC.
        fromUtc = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
        // Intervals are added to fromUtc, not to the previous NextRunUtc, so a run claimed late
        // moves the whole series; a daily run claimed at 09:20 UTC next falls due at 09:20 UTC the
        // following day. Any mode other than these three names, including "Custom" or a
        // misspelling, goes to the cron search, which throws FormatException on a bad expression.
        return (schedule.Mode ?? "").Trim().ToLowerInvariant() switch
        {
            "hourly" => fromUtc.AddHours(1),
            "daily" => fromUtc.AddDays(1),
            "weekly" => fromUtc.AddDays(7),
            _ => NextCronOccurrenceUtc(schedule.CronExpression, fromUtc)
        };
    }

    /// <summary>
    /// Claims a due run under the project's work lock by moving its schedule on, so a second
    /// runner finds it no longer due. Null when the project is not due or is being worked on.
    /// </summary>
    public static async Task<FenviTiaProject?> TryClaimDueAsync(
        FenviTiaRegistryService registry,
        string projectFilePath,
        DateTime nowUtc,
        CancellationToken cancellationToken = default,
        string? workLeaseRoot = null)
    {
        // The first check uses an unlocked load, so projects that are not due never touch the work
        // lock.
        var project = registry.LoadProject(projectFilePath);
        if (!IsDue(project.Schedule, nowUtc)) return null;
        using var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(project, cancellationToken, workLeaseRoot).ConfigureAwait(false);
        // A null lease means another runner holds the lock; the project is skipped rather than
        // waited for.
        if (lease is null) return null;
        // Reloaded under the lock because another runner may have claimed the run and saved a
        // later NextRunUtc between the first load and acquiring the lease.
        project = registry.LoadProject(projectFilePath);
        if (!IsDue(project.Schedule, nowUtc)) return null;
        // The next time is computed from nowUtc, not from the missed due time, so several missed
        // intervals collapse into one run. If the cron search throws, nothing is saved and the
        // using still disposes the lease. If it finds no match within a year, NextRunUtc becomes
        // null and the project is never due again.
        project.Schedule.LastRunUtc = nowUtc;
        project.Schedule.NextRunUtc = CalculateNextRunUtc(project.Schedule, nowUtc);
        // The lease is released when this method returns, so from then on it is the saved,
        // advanced schedule that keeps other runners off this run.
        registry.SaveProject(project);
        return project;
    }

    /// <summary>
    /// Display text such as "Weekly, next " followed by the next run in local time, in the current
    /// culture's short date and time pattern; custom schedules show the raw cron text in brackets.
    /// </summary>
    public static string HumanDescription(ScheduleSettings schedule)
    {
        if (schedule is null || IsManual(schedule)) return "Manual";
        var mode = (schedule.Mode ?? "").Trim();
        var text = mode.Equals("Custom", StringComparison.OrdinalIgnoreCase) || mode.Length == 0
            ? "Custom (" + schedule.CronExpression + ")"
            : mode;
        return schedule.NextRunUtc is { } next
            ? text + ", next " + next.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : text;
    }

    /// <summary>
    /// A blank, null or "Manual" mode, in any letter case, is manual; any other text counts as
    /// scheduled.
    /// </summary>
    private static bool IsManual(ScheduleSettings schedule) =>
        string.IsNullOrWhiteSpace(schedule.Mode) || schedule.Mode.Trim().Equals("Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The next minute after <paramref name="fromUtc"/> that the cron expression matches, searched
    /// minute by minute in local time over at most a year. Day-of-month and day-of-week combine
    /// as in cron: when both are restricted, either may match.
    /// </summary>
    private static DateTime? NextCronOccurrenceUtc(string expression, DateTime fromUtc)
    {
        // Splitting on a null separator breaks on any whitespace and drops empty entries, so
        // repeated spaces between fields are accepted.
        var fields = (expression ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 5)
            throw new FormatException("A custom schedule needs a five-field cron expression, for example \"0 8 * * *\".");
        var minutes = ParseField(fields[0], 0, 59);
        var hours = ParseField(fields[1], 0, 23);
        var days = ParseField(fields[2], 1, 31);
        var months = ParseField(fields[3], 1, 12);
        // Day-of-week allows 0 to 7 because both 0 and 7 mean Sunday; 7 is folded onto 0 next,
        // since DayOfWeek.Sunday is 0.
        var weekdays = ParseField(fields[4], 0, 7);
        if (weekdays.Contains(7)) weekdays.Add(0);
        var dayRestricted = fields[2] != "*";
        var weekdayRestricted = fields[4] != "*";
        var local = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
        // The search starts at the next whole local minute after fromUtc, with seconds dropped:
        // 08:00:30 local starts at 08:01, so the current minute is never returned. The Unspecified
        // kind lets ConvertTimeToUtc read the value as local time.
        var candidate = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, DateTimeKind.Unspecified).AddMinutes(1);
        // The one-year bound ends the search for expressions that never match, such as "0 0 31 2
        // *", which return null.
        var limit = candidate.AddYears(1);
        while (candidate <= limit)
        {
            if (!months.Contains(candidate.Month))
            {
                // Skips to midnight on the first of the next month instead of testing every minute
                // of an excluded month.
                candidate = new DateTime(candidate.Year, candidate.Month, 1).AddMonths(1);
                continue;
            }
            var dayMatch = days.Contains(candidate.Day);
            var weekdayMatch = weekdays.Contains((int)candidate.DayOfWeek);
            var matchesDay = dayRestricted && weekdayRestricted ? dayMatch || weekdayMatch
                : dayRestricted ? dayMatch
                : !weekdayRestricted || weekdayMatch;
            if (!matchesDay)
            {
                // Skips to the next local midnight when the day rules do not match.
                candidate = candidate.Date.AddDays(1);
                continue;
            }
            if (!hours.Contains(candidate.Hour))
            {
                // Moves to minute 0 of the next hour; from 23:40 this is 00:00 the next day.
                candidate = candidate.Date.AddHours(candidate.Hour + 1);
                continue;
            }
            // A local time skipped by a daylight-saving change is invalid and cannot be converted,
            // so it is stepped over and the search goes on.
            if (minutes.Contains(candidate.Minute) && !TimeZoneInfo.Local.IsInvalidTime(candidate))
                return TimeZoneInfo.ConvertTimeToUtc(candidate, TimeZoneInfo.Local);
            candidate = candidate.AddMinutes(1);
        }
        return null;
    }

    /// <summary>
    /// Each comma-separated part is "*", a "low-high" range or one value, optionally followed by
    /// "/step", and all parts are merged into one set. NumberStyles.None rejects signs and spaces,
    /// and text that is not a number makes int.Parse throw.
    /// </summary>
    private static HashSet<int> ParseField(string field, int min, int max)
    {
        var values = new HashSet<int>();
        foreach (var part in field.Split(','))
        {
            var step = 1;
            var range = part;
            var slash = part.IndexOf('/');
            if (slash >= 0)
            {
                step = int.Parse(part[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture);
                range = part[..slash];
            }
            int low, high;
            if (range == "*")
            {
                (low, high) = (min, max);
            }
            else if (range.Contains('-'))
            {
                var bounds = range.Split('-');
                low = int.Parse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture);
                high = int.Parse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture);
            }
            else
            {
                low = int.Parse(range, NumberStyles.None, CultureInfo.InvariantCulture);
                // A single value with a step runs to the field's maximum: "5/20" in minutes gives
                // 5, 25 and 45.
                high = slash >= 0 ? max : low;
            }
            // Rejects a zero step, values outside the field's range and reversed ranges such as
            // "10-5".
            if (step < 1 || low < min || high > max || low > high)
                throw new FormatException("The cron field \"" + field + "\" is outside " + min.ToString(CultureInfo.InvariantCulture) + "-" + max.ToString(CultureInfo.InvariantCulture) + ".");
            for (var value = low; value <= high; value += step) values.Add(value);
        }
        return values;
    }
}
