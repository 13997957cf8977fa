// Stand-in for the game's mission flow: the mission manager with its current objective, the HUD's new-objective popup
// and the localized text blocks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class MissionManager
{
    public static MissionManager Instance { get; set; }
    public static bool LateJoined { get; set; }
    public bool HasMissionEnded { get; set; }
    public int CurrentObjectiveIndex { get; set; }
    public Objective CurrentObjective { get; set; }
}

public class Objective
{
    public sealed class ObjectiveInfo
    {
        public string title;
    }

    public ObjectiveInfo[] ObjectiveInfoList = Array.Empty<ObjectiveInfo>();
    public bool IsSideObjective;
    public int ObjectiveTextIndex;
}

public class KillObjective : Objective { }

public class MissionHUD
{
    public bool IsShowingNewObjective { get; private set; }
    public string CurrentPopup { get; private set; }
    public bool ShowsObjectiveText { get; private set; }

    // A popup waits while another shows, unless overrideCurrent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowNewObjective(string popup, bool overrideCurrent, bool showNewObjectiveText, bool isSideObjective)
    {
        if (string.IsNullOrEmpty(popup) || (IsShowingNewObjective && !overrideCurrent)) return;
        IsShowingNewObjective = true;
        CurrentPopup = popup;
        ShowsObjectiveText = showNewObjectiveText && !isSideObjective;
    }

    // Host: the popup has faded.
    public void HideNewObjective()
    {
        IsShowingNewObjective = false;
        CurrentPopup = null;
    }
}

public static class TextBlocks
{
    static readonly Dictionary<string, string> strings = new() { ["o_kill"] = "KILL" };

    // Unknown keys come back unchanged.
    public static string GetString(string key) => key != null && strings.TryGetValue(key, out var text) ? text : key;
}
