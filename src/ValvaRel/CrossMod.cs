/*
 * Stores an int in a process-wide global shader float, offset by one so an unset global (read as
 * 0) comes back as -1.
 */
using UnityEngine;

namespace ValvaRel;

public static class CrossMod
{
    private const string PanelLayerKey = "_JalnoRexCamcorderPanelLayer";

    public static int CamcorderPanelLayer
    {
        get { return Mathf.RoundToInt(Shader.GetGlobalFloat(PanelLayerKey)) - 1; }
        set { Shader.SetGlobalFloat(PanelLayerKey, value + 1f); }
    }
}
