using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// A rent-style quota: its counter must reach the current period's target before the
    /// period's last day is over. Periods follow one another when the run takes a transition
    /// that advances the quota period; the counter then keeps or drops the overflow as the
    /// rollover mode says. The last period repeats once the list runs out.
    /// </summary>
    public sealed class QuotaRequirement : ObjectiveRequirement
    {
        [SerializeField] private ObjectiveCounter counter;
        [SerializeField] private List<QuotaPeriod> periods = new() { new QuotaPeriod { targetAmount = 100f, days = 1 } };
        [SerializeField] private QuotaRolloverMode rollover = QuotaRolloverMode.ResetToZero;
        [SerializeField] private SyncVar<int> periodIndex = new(0);
        [Tooltip("Run day the current period began on; replicated so clients can count the days left.")]
        [SerializeField] private SyncVar<int> periodStartDay = new(1);

        public ObjectiveCounter Counter => counter;

        public QuotaPeriod CurrentPeriod => periods.Count == 0
            ? default
            : periods[Mathf.Clamp(periodIndex.value, 0, periods.Count - 1)];

        /// <summary>
        /// Days left in the current period counting the given day itself: a 3-day period that
        /// began on day 1 has 3 days remaining on day 1 and 1 on day 3.
        /// </summary>
        public int DaysRemaining(int dayIndex) =>
            Mathf.Max(0, periodStartDay.value + Mathf.Max(1, CurrentPeriod.days) - dayIndex);

        public override float Progress
        {
            get
            {
                float target = CurrentPeriod.targetAmount;
                if (target <= 0f) return 1f;
                return counter ? Mathf.Clamp01(counter.Value / target) : 0f;
            }
        }

        /// <summary>
        /// Met once the counter reaches the target; Failed once the run has moved past the
        /// period's last day without meeting it; Pending otherwise.
        /// </summary>
        public override RequirementResult Evaluate(RunController run)
        {
            if (!counter) return RequirementResult.Pending;
            if (counter.Value >= CurrentPeriod.targetAmount) return RequirementResult.Met;
            return run && DaysRemaining(run.DayIndex) <= 0 ? RequirementResult.Failed : RequirementResult.Pending;
        }

        public override void ServerResetRequirement(RunController run)
        {
            if (!isServer) return;
            periodIndex.value = 0;
            periodStartDay.value = run ? run.DayIndex : 1;
            if (counter) counter.ServerSet(0f);
        }

        public override void ServerAdvancePeriod(RunController run)
        {
            if (!isServer) return;
            float excess = counter ? counter.Value - CurrentPeriod.targetAmount : 0f;
            // The run advances its day before it advances the quota, so its day is the new
            // period's first day.
            periodStartDay.value = run ? run.DayIndex : periodStartDay.value + Mathf.Max(1, CurrentPeriod.days);
            if (periodIndex.value < periods.Count - 1) periodIndex.value++;
            // CarryExcess starts the next period with the overflow (never a debt); ResetToZero
            // starts it empty.
            if (counter) counter.ServerSet(rollover == QuotaRolloverMode.CarryExcess ? Mathf.Max(0f, excess) : 0f);
        }
    }
}
