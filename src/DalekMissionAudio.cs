/*
 * Decides whether to play a one-off audio intro when a new main objective popup appears, and logs
 * the outcome. OnObjectiveShown builds a MissionIntroContext from MissionManager state and checks
 * its eligibility. It then asks MissionIntroChance for a decision, made once per mission and gated
 * by the config setting, and on Play starts DalekPlayback. SetActive(false) blocks later triggers
 * and stops current playback. Exceptions inside the handler are logged as warnings and not
 * rethrown.
 */
using BepInEx.Logging;
using Pigeon.Movement;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class DalekMissionAudio
    {
        private readonly AudioSettings settings;
        private readonly ManualLogSource logger;
        private readonly MissionIntroChance chance;
        private readonly DalekPlayback playback = new DalekPlayback();
        private bool active = true;

        internal DalekMissionAudio(
            AudioSettings settings,
            ManualLogSource logger,
            Func<int> nextBit = null)
        {
            this.settings = settings;
            this.logger = logger;
            var random = new System.Random();
            // nextBit is expected to return 0 or 1. When none is passed, the default draws from
            // Random.Next(2), and a caller-supplied function fixes the roll.
            chance = new MissionIntroChance(nextBit ?? (() => random.Next(2)));
        }

        internal void OnObjectiveShown(
            string popup,
            bool showNewObjectiveText,
            bool isSideObjective)
        {
            // While inactive, popups are ignored before any mission state is read.
            if (!active)
                return;
            try
            {
                var mission = MissionManager.Instance;
                var objective = mission?.CurrentObjective;
                if (mission == null || objective == null)
                    return;
                var infos = objective.ObjectiveInfoList;
                var context = new MissionIntroContext
                {
                    ShowNewObjectiveText = showNewObjectiveText,
                    IsSideObjective = isSideObjective || objective.IsSideObjective,
                    LateJoined = MissionManager.LateJoined,
                    MissionEnded = mission.HasMissionEnded,
                    MainObjectiveIndex = mission.CurrentObjectiveIndex,
                    ObjectiveTextIndex = objective.ObjectiveTextIndex,
                    Popup = popup,
                    KillTitle = TextBlocks.GetString("o_kill"),
                    MainTitle = infos != null && infos.Length > 0 ? infos[0].title : null
                };
                if (!context.IsEligible)
                    return;
                // Decide records a mission the first time it sees it, so later popups for the same
                // mission come back Ignored and are not logged again.
                var decision = chance.Decide(mission, settings.DalekMissionIntroEnabled);
                if (decision == MissionIntroDecision.Ignored)
                    return;
                string line = "Dalek mission intro: KILL (" +
                              objective.GetType().Name + ")";
                // Disabled and Skipped are both logged at info level, with the reason appended.
                if (decision != MissionIntroDecision.Play)
                {
                    logger.LogInfo(line + (decision == MissionIntroDecision.Disabled
                                               ? "; disabled by config."
                                               : "; roll=skip (50%)."));
                    return;
                }
                // A playing ID of 0 means the sound engine did not start the event. Play can also
                // throw when there is no local player, and the catch below turns that into a
                // warning.
                uint playingId = playback.Play();
                if (playingId == 0)
                    logger.LogWarning(
                        line + "; roll=play (50%), but Wwise rejected Play_VideoAudio.");
                else
                    logger.LogInfo(line + "; roll=play (50%); Wwise playing ID " +
                                   playingId + ".");
            }
            catch (Exception error)
            {
                logger.LogWarning("Dalek mission intro skipped: " + error.Message);
            }
        }

        internal void SetActive(bool value)
        {
            active = value;
            if (!active)
                Stop();
        }

        internal void Stop() => playback.Stop();
    }
}
