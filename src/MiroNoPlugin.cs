using Rhino.PlugIns;
using Rhino.UI;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// The Rhino plug-in: registers the viewer panel and starts the update check on load; stops the
/// update download and the live camera follow on shutdown.
/// </summary>
public sealed class MiroNoPlugin : PlugIn
{
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(ViewerPanel), "MiroNo", null);
        UpdateService.StartBackgroundCheck();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        UpdateService.OnHostShutdown();
        CameraSync.StopLive();
    }

    /// <summary>Opens the viewer panel; returns it, or null when it could not be created.</summary>
    public static ViewerPanel? ShowPanel()
    {
        Panels.OpenPanel(typeof(ViewerPanel).GUID);
        return ViewerPanel.Instance;
    }
}
