using Rhino;
using Rhino.Commands;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// MiroNo — shows the viewer panel; when the viewer is already loaded, pushes the
/// document's splash state and asks the viewer to reveal it.
/// </summary>
public sealed class PlaceMiroNoCommand : Command
{
    public override string EnglishName => "MiroNo";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var panel = MiroNoPlugin.ShowPanel();
        if (panel == null)
        {
            RhinoApp.WriteLine("MiroNo: the viewer panel is unavailable.");
            return Result.Failure;
        }

        // If the viewer is already loaded, push the state directly.
        if (panel.IsViewerReady)
        {
            // Without a ready viewer, nothing is pushed here; showing the panel is the whole
            // effect of the command.
            PlaceFlow.PushSplashState(panel, doc, reveal: true);
        }
        return Result.Success;
    }
}

/// <summary>Push the active viewport camera to the loaded viewer once.</summary>
public sealed class MiroNoSyncViewCommand : Command
{
    public override string EnglishName => "MiroNoSyncView";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var error = CameraSync.SyncOnce(doc, ViewerPanel.Instance);
        if (error == null) return Result.Success;
        RhinoApp.WriteLine("MiroNo: " + error);
        return Result.Failure;
    }
}

/// <summary>Toggle 200 ms Rhino→viewer camera follow.</summary>
public sealed class MiroNoLiveSyncCommand : Command
{
    public override string EnglishName => "MiroNoLiveSync";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var error = CameraSync.ToggleLive(doc, ViewerPanel.Instance);
        if (error != null)
        {
            RhinoApp.WriteLine("MiroNo: " + error);
            return Result.Failure;
        }
        // ToggleLive returns null both when starting and when stopping, so IsLive is read again to
        // tell which happened.
        RhinoApp.WriteLine(CameraSync.IsLive
            ? "MiroNo Live Sync is ON — the viewer now follows this viewport."
            : "MiroNo Live Sync is OFF.");
        return Result.Success;
    }
}
