/*
 * Converts the active Rhino viewport's camera into the viewer's tiles frame and hands it to the
 * panel, either once or from a 200 ms WinForms timer; CreateRhinoView applies the opposite mapping
 * to save a named view. Both directions read the same placed heading and base point from
 * ViewerPanel. The payload is the eye position in metres, unit direction and up vectors, and a
 * vertical FOV for perspective views or a width for parallel ones. The timer and the last sent eye
 * and direction are static state shared by ToggleLive, LiveTick and StopLive.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// Drives the in-context viewer's camera from Rhino, once or as a 200ms live follow.
///
/// Rhino→tiles: RhinoDocumentContext.ModelToTiles maps model space into the tiles frame
/// using the viewer heading and the placed model-space base point; the eye position is then
/// converted from document units to metres, while direction and up stay unit vectors.
/// </summary>
internal static class CameraSync
{
    /// <summary>
    /// Non-null exactly while live follow runs; IsLive and ToggleLive read it as the on/off flag.
    /// </summary>
    static System.Windows.Forms.Timer? _liveTimer;
    /// <summary>
    /// Eye x, y, z in metres followed by the unit direction, as last sent; null makes the next tick
    /// send regardless.
    /// </summary>
    static double[]? _lastEyeAndDir;

    public static bool IsLive => _liveTimer != null;

    /// <summary>Push the active Rhino viewport's camera to the viewer once; null on success, else a reason.</summary>
    public static string? SyncOnce(RhinoDoc? doc, ViewerPanel? panel)
    {
        if (panel == null) return "Open the MiroNo panel first.";
        if (doc == null) return "Open a Rhino document first.";
        var view = doc.Views.ActiveView;
        if (view == null) return "No active viewport to sync from.";
        if (!TryBuildPayload(doc, view.ActiveViewport,
                out var eyeRel, out var dir, out var up, out var fovY, out var ortho, out var persp))
            return "That viewport has no usable camera.";
        panel.SyncCameraAsync(eyeRel, dir, up, fovY, ortho, persp);
        return null;
    }

    /// <summary>Toggle the 200ms Rhino→viewer follow; returns null on success, or a short status reason.</summary>
    public static string? ToggleLive(RhinoDoc? doc, ViewerPanel? panel)
    {
        // A call while running always switches follow off, even with a null panel or document.
        if (_liveTimer != null)
        {
            StopLive();
            panel?.NotifyLiveSyncState(false);
            return null;
        }
        if (panel == null) return "Open the MiroNo panel first.";
        if (doc == null) return "Open a Rhino document first.";

        // Cleared so the first tick after a restart sends even if the camera has not moved since
        // the previous session.
        _lastEyeAndDir = null;
        _liveTimer = new System.Windows.Forms.Timer { Interval = 200 };
        // The closure keeps this panel, but each tick reads RhinoDoc.ActiveDoc rather than the doc
        // passed in.
        _liveTimer.Tick += (_, _) => LiveTick(panel);
        _liveTimer.Start();
        panel.NotifyLiveSyncState(true);
        return null;
    }

    public static void StopLive()
    {
        _liveTimer?.Stop();
        _liveTimer?.Dispose();
        _liveTimer = null;
        _lastEyeAndDir = null;
    }

    static void LiveTick(ViewerPanel panel)
    {
        // Exceptions are swallowed so a failing tick never escapes the timer event; the next tick
        // simply tries again.
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            var view = doc?.Views.ActiveView;
            if (doc == null || view == null) return;
            if (!TryBuildPayload(doc, view.ActiveViewport,
                    out var eyeRel, out var dir, out var up, out var fovY, out var ortho, out var persp))
                return;
            // A frame is skipped only when every eye axis moved less than 1e-6 m and every
            // direction component changed less than 1e-9. Up, FOV and ortho width are not
            // compared, so a lens-only change is not sent until the eye or direction also moves.
            if (_lastEyeAndDir != null &&
                Math.Abs(_lastEyeAndDir[0] - eyeRel[0]) < 1e-6 &&
                Math.Abs(_lastEyeAndDir[1] - eyeRel[1]) < 1e-6 &&
                Math.Abs(_lastEyeAndDir[2] - eyeRel[2]) < 1e-6 &&
                Math.Abs(_lastEyeAndDir[3] - dir[0]) < 1e-9 &&
                Math.Abs(_lastEyeAndDir[4] - dir[1]) < 1e-9 &&
                Math.Abs(_lastEyeAndDir[5] - dir[2]) < 1e-9)
            {
                return;
            }
            _lastEyeAndDir = [eyeRel[0], eyeRel[1], eyeRel[2], dir[0], dir[1], dir[2]];
            panel.SyncCameraAsync(eyeRel, dir, up, fovY, ortho, persp);
        }
        catch { }
    }

    /// <summary>Build the panel's sync payload (metres in the tiles frame); false for an unusable viewport.</summary>
    static bool TryBuildPayload(RhinoDoc doc, RhinoViewport? vp,
        out double[] eyeRel, out double[] dir, out double[] up,
        out double fovY, out double orthoWidth, out bool isPerspective)
    {
        // The out values must be assigned before the early returns; on failure the arrays are
        // empty and the numbers are zero.
        eyeRel = dir = up = [];
        fovY = orthoWidth = 0;
        isPerspective = true;
        if (vp == null || !vp.IsValidCamera) return false;

        var scale = RhinoDocumentContext.MetersPerUnit(doc);
        var eye = vp.CameraLocation;
        var dirIn = vp.CameraDirection;
        var upIn = vp.CameraUp;
        // Unitize fails on zero-length vectors, so such a camera is rejected.
        if (!dirIn.Unitize() || !upIn.Unitize()) return false;

        isPerspective = !vp.IsParallelProjection;
        if (isPerspective)
        {
            // GetCameraAngle gives a half angle, which is doubled; fovY stays 0 when the call
            // fails.
            if (vp.GetCameraAngle(out _, out var halfVerticalAngle, out _) && halfVerticalAngle > 0) fovY = 2.0 * halfVerticalAngle;
        }
        else
        {
            // Frustum right minus left, converted to metres; stays 0 if the frustum is
            // unavailable.
            if (vp.GetFrustum(out var fl, out var fr, out _, out _, out _, out _))
                orthoWidth = Math.Abs(fr - fl) * scale;
        }

        // The base point is turned into document units because the transform works in model units.
        // Only the eye is scaled to metres afterwards; direction and up stay unit vectors.
        var toTiles = RhinoDocumentContext.ModelToTiles(ViewerPanel.PlacedHeadingDeg, PlacedBasePoint(scale));
        eye.Transform(toTiles);
        dirIn.Transform(toTiles);
        upIn.Transform(toTiles);
        eyeRel = [eye.X * scale, eye.Y * scale, eye.Z * scale];
        dir = [dirIn.X, dirIn.Y, dirIn.Z];
        up = [upIn.X, upIn.Y, upIn.Z];
        return true;
    }

    /// <summary>ViewerPanel.PlacedBasePointM (metres, model frame) as a Rhino point in document units.</summary>
    static Point3d PlacedBasePoint(double scale)
    {
        var b = ViewerPanel.PlacedBasePointM;
        // Falls back to the origin when no base point is placed, it has the wrong length, or the
        // scale would divide by zero.
        return b != null && b.Length == 3 && scale > 0
            ? new Point3d(b[0] / scale, b[1] / scale, b[2] / scale)
            : Point3d.Origin;
    }

    /// <summary>Width-based FOV → height-based vertical FOV (tan(v/2) = tan(h/2)/aspect).</summary>
    public static double VerticalFov(double fov, double aspect) =>
        fov <= 0 || aspect < 1.0 ? fov : 2.0 * Math.Atan(Math.Tan(fov / 2.0) / aspect);

    /// <summary>Create a Rhino perspective named view from viewer camera state (reverse of the mapping above).</summary>
    public static void CreateRhinoView(RhinoDoc? doc, double[] eyeRel, double[] dirArr, double[] upArr, double fovY, string name)
    {
        if (doc == null) return;
        var view = doc.Views.ActiveView;
        if (view == null) return;
        var scale = RhinoDocumentContext.MetersPerUnit(doc);
        if (scale <= 0) return;

        // Metres are turned back into document units before TilesToModel, mirroring
        // TryBuildPayload.
        var eyeModelTiles = new Point3d(eyeRel[0] / scale, eyeRel[1] / scale, eyeRel[2] / scale);
        var dirModelTiles = new Vector3d(dirArr[0], dirArr[1], dirArr[2]);
        var upModelTiles = new Vector3d(upArr[0], upArr[1], upArr[2]);
        var toModel = RhinoDocumentContext.TilesToModel(ViewerPanel.PlacedHeadingDeg, PlacedBasePoint(scale));
        eyeModelTiles.Transform(toModel);
        dirModelTiles.Transform(toModel);
        upModelTiles.Transform(toModel);
        if (!dirModelTiles.Unitize() || !upModelTiles.Unitize()) return;

        var vp = view.ActiveViewport;
        try
        {
            // The lens is derived from a 12 mm half-height, so fovY = 1.0 gives 12 / tan(0.5) ≈ 22
            // mm. An FOV outside the range, or a lens outside 1–5000 mm, leaves the projection
            // unchanged.
            if (fovY > 0.001 && fovY < 3.0)
            {
                const double sensorHeight = 12.0;
                var lensMm = sensorHeight / Math.Tan(fovY / 2.0);
                if (lensMm > 1.0 && lensMm < 5000.0)
                    vp.ChangeToPerspectiveProjection(true, lensMm);
            }
            vp.SetCameraLocation(eyeModelTiles, false);
            vp.SetCameraDirection(dirModelTiles, true);
            vp.CameraUp = upModelTiles;

            var viewName = string.IsNullOrWhiteSpace(name) ? "MiroNo View" : name;
            doc.NamedViews.Add(viewName, vp.Id);
            view.Redraw();
            RhinoApp.WriteLine($"MiroNo: saved named view \"{viewName}\".");
        }
        catch (Exception ex)
        {
            // Failures are reported on the command line instead of being thrown to the caller.
            RhinoApp.WriteLine("MiroNo: could not create the view — " + ex.Message);
        }
    }
}
