/*
 * Holds the conditions an objective popup must meet to count as a mission intro, and makes one
 * decision per mission object. IsEligible requires the first main objective, shown fresh, not a
 * side objective, not late-joined and not ended. Its popup text must also match both the kill
 * title and the first objective title exactly.
 */
using System;
using System.Runtime.CompilerServices;

namespace MikuGlider
{
    internal struct MissionIntroContext
    {
        internal bool ShowNewObjectiveText;
        internal bool IsSideObjective;
        internal bool LateJoined;
        internal bool MissionEnded;
        internal int MainObjectiveIndex;
        internal int ObjectiveTextIndex;
        internal string Popup;
        internal string KillTitle;
        internal string MainTitle;

        internal bool IsEligible
        {
            get
            {
                return ShowNewObjectiveText && !IsSideObjective &&
                    !LateJoined && !MissionEnded &&
                    MainObjectiveIndex == 0 && ObjectiveTextIndex == 0 &&
                    !string.IsNullOrEmpty(Popup) &&
                    string.Equals(Popup, KillTitle, StringComparison.Ordinal) &&
                    string.Equals(Popup, MainTitle, StringComparison.Ordinal);
            }
        }
    }

    internal sealed class MissionIntroChance
    {
        private readonly Func<int> nextBit;
        /// <summary>
        /// Weak keys let recorded missions be collected; the mere presence of a key marks an
        /// attempt.
        /// </summary>
        private readonly ConditionalWeakTable<object, object> attempts =
            new ConditionalWeakTable<object, object>();

        internal MissionIntroChance(Func<int> nextBit)
        {
            this.nextBit = nextBit;
        }

        internal MissionIntroDecision Decide(object mission, bool enabled)
        {
            if (mission == null || attempts.TryGetValue(mission, out _))
                return MissionIntroDecision.Ignored;
            // The mission is recorded before the enabled check, so a mission seen while disabled
            // stays Ignored even if the setting is turned on later.
            attempts.Add(mission, new object());
            if (!enabled)
                return MissionIntroDecision.Disabled;
            // A bit of 0 plays and any other value skips.
            return nextBit() == 0 ? MissionIntroDecision.Play :
                MissionIntroDecision.Skipped;
        }
    }
}
