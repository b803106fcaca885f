/*
 * Works out which quarter-hour slots a schedule dialog may offer, from now to 30 days ahead, picks
 * the initial selection and phrases the chosen time as a notice. Each check reads the clock again,
 * so results can shift as time passes, and a slot counts only when strictly later than now. A
 * notice built from a DisabledReason takes that reason's sentence as its text and cannot be
 * accepted; one built from plain text can.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LoginToCalmeRel.Presenters
{
    /// <summary>
    /// Decides which dates, hours and minutes the schedule dialog offers, seeds its
    /// selection and describes the chosen time.
    /// </summary>
    internal sealed class ScheduleRefreshPresenter
    {
        /// <summary>
        /// Days after today that slots may fall on; counting day 0, the search spans 31 dates.
        /// </summary>
        internal const int MaxDaysAhead = 30;

        internal static readonly int[] SelectableMinutes = new[] { 0, 15, 30, 45 };

        private readonly Func<DateTime> _now;

        internal ScheduleRefreshPresenter(DateTime? existing, bool repeatDaily, bool keepAwake)
            : this(existing, repeatDaily, keepAwake, () => DateTime.Now)
        {
        }

        internal ScheduleRefreshPresenter(DateTime? existing, bool repeatDaily, bool keepAwake, Func<DateTime> now)
        {
            // A null clock falls back to local system time.
            _now = now ?? (() => DateTime.Now);
            Existing = existing;
            RepeatDaily = repeatDaily;
            KeepAwake = keepAwake;
        }

        internal DateTime? Existing { get; }

        internal bool HadExistingSchedule => Existing.HasValue;

        internal bool RepeatDaily { get; set; }

        internal bool KeepAwake { get; set; }

        internal bool NothingAvailable => !FirstValidSlotAtOrAfter(_now()).HasValue;

        internal DateTime MinDate
        {
            get
            {
                var first = FirstValidSlotAtOrAfter(_now());
                // Today is the fallback when no slot is found. At 23:50 the first slot is 00:00
                // tomorrow, so MinDate is tomorrow.
                if (!first.HasValue)
                    return _now().Date;
                return first.Value.Date;
            }
        }

        internal DateTime MaxDate => _now().Date.AddDays(MaxDaysAhead);

        /// <summary>
        /// The existing schedule when it is still ahead and within range, otherwise the
        /// first selectable slot after now.
        /// </summary>
        internal DateTime SeedSelection()
        {
            var now = _now();
            // Falls back to now itself if no slot exists.
            var firstSlot = FirstValidSlotAtOrAfter(now).GetValueOrDefault(now);
            // An existing schedule is kept only when it is strictly ahead of now and dated no
            // later than today plus 30 days.
            if (Existing.HasValue && Existing.Value > now && Existing.Value.Date <= MaxDate)
                return Existing.Value;
            return firstSlot;
        }

        internal IList<int> SelectableHours(DateTime date)
        {
            // An hour is offered when any quarter in it is still ahead: at 10:40 hour 10 stays for
            // 10:45, but at 10:50 it drops.
            return Enumerable.Range(0, 24)
                .Where(h => SelectableMinutes.Any(m => IsFuture(date, h, m)))
                .ToList();
        }

        internal IList<int> SelectableMinutesFor(DateTime date, int hour)
        {
            return SelectableMinutes.Where(m => IsFuture(date, hour, m)).ToList();
        }

        /// <summary>
        /// Index of <paramref name="preferred"/> in <paramref name="available"/>, else of
        /// the first larger value, else 0; -1 when nothing is available.
        /// </summary>
        internal static int IndexToSelect(IList<int> available, int preferred)
        {
            if (available == null || available.Count == 0)
                return -1;

            int index = available.IndexOf(preferred);
            if (index >= 0)
                return index;

            // With no exact match, the first value at or above preferred is chosen. For example,
            // [10, 11, 14] with 12 gives index 2; with 20 nothing qualifies and index 0 is used.
            for (int i = 0; i < available.Count; i++)
            {
                if (available[i] >= preferred)
                    return i;
            }
            return 0;
        }

        internal bool IsFuture(DateTime date, int hour, int minute)
        {
            // Strictly later, so a slot equal to now is not offered.
            return date.Date.AddHours(hour).AddMinutes(minute) > _now();
        }

        internal static DateTime? FirstValidSlotAtOrAfter(DateTime from)
        {
            for (int day = 0; day <= MaxDaysAhead; day++)
            {
                var date = from.Date.AddDays(day);
                for (int hour = 0; hour < 24; hour++)
                {
                    foreach (int minute in SelectableMinutes)
                    {
                        var slot = date.AddHours(hour).AddMinutes(minute);
                        // Strict comparison: from 10:07 gives 10:15, from exactly 10:15 gives
                        // 10:30, and from 23:50 gives 00:00 the next day.
                        if (slot > from)
                            return slot;
                    }
                }
            }
            return null;
        }

        internal ScheduleNotice DescribeSelection(DateTime? selection)
        {
            // No selection yields a notice carrying a reason, which cannot be accepted.
            if (!selection.HasValue)
                return new ScheduleNotice(DisabledReasons.NoTimesLeftOnDate);

            return new ScheduleNotice(RepeatDaily
                ? $"Refreshes {selection.Value:g}, then daily at the same time. " + "Excel must stay open and the PC must stay on."
                : $"Refreshes once, {selection.Value:g}. " + "Excel must stay open and the PC must stay on.");
        }

        internal bool IsStillValid(DateTime? selection)
        {
            return selection.HasValue && selection.Value > _now();
        }

        internal DateTime? NextSlotAfterNow()
        {
            return FirstValidSlotAtOrAfter(_now());
        }
    }

    /// <summary>
    /// The text shown under the schedule's time controls, with the reason the schedule
    /// cannot be accepted when there is one.
    /// </summary>
    internal sealed class ScheduleNotice
    {
        internal ScheduleNotice(string text)
        {
            Text = text;
        }

        internal ScheduleNotice(DisabledReason reason)
        {
            Reason = reason;
            Text = reason.AsSentence;
        }

        /// <summary>
        /// Only the text-only constructor leaves Reason null.
        /// </summary>
        internal bool CanAccept => Reason == null;

        internal string Text { get; }

        internal DisabledReason Reason { get; }
    }
}
