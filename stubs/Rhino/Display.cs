// Stand-in for RhinoCommon's Rhino.Display: a view with one viewport whose camera the plug-in reads and moves.
// A perspective camera uses a 35 mm film frame: the shorter side of the viewport spans 24 mm.
using Rhino.Geometry;

namespace Rhino.Display;

public sealed class RhinoView
{
    public RhinoViewport ActiveViewport { get; } = new();
    /// <summary>
    /// Does nothing in this stub; in RhinoCommon it redraws the view.
    /// </summary>
    public void Redraw() { }
}

public sealed class RhinoViewport
{
    public Guid Id { get; } = Guid.NewGuid();
    public Point3d CameraLocation { get; private set; } = new(0, -100, 50);
    public Vector3d CameraDirection { get; private set; } = new(0, 1, 0);
    public Vector3d CameraUp { get; set; } = new(0, 0, 1);
    public bool IsParallelProjection { get; private set; }
    public double Camera35mmLensLength { get; private set; } = 50;
    /// <summary>Width over height of the viewport.</summary>
    public double Aspect { get; set; } = 1.5;
    /// <summary>Width of the parallel frustum in document units.</summary>
    public double FrustumWidth { get; set; } = 100;

    public bool IsValidCamera
    {
        get
        {
            var d = CameraDirection; var u = CameraUp;
            return d.Length > 0 && u.Length > 0 && Vector3d.CrossProduct(d, u).Length > 1e-12 * d.Length * u.Length;
        }
    }

    public bool GetCameraAngle(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
    {
        halfDiagonalAngle = halfVerticalAngle = halfHorizontalAngle = 0;
        if (IsParallelProjection || Camera35mmLensLength <= 0 || Aspect <= 0) return false;
        double h = 12, w = 12;
        if (Aspect >= 1) w = 12 * Aspect; else h = 12 / Aspect;
        halfVerticalAngle = Math.Atan(h / Camera35mmLensLength);
        halfHorizontalAngle = Math.Atan(w / Camera35mmLensLength);
        halfDiagonalAngle = Math.Atan(Math.Sqrt(w * w + h * h) / Camera35mmLensLength);
        return true;
    }

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)
    {
        // Fixed near and far and the parallel width even in perspective, unlike RhinoCommon, whose
        // frustum follows the camera.
        right = FrustumWidth / 2; left = -right;
        top = right / Aspect; bottom = -top;
        near = 0.1; far = 1e6;
        return true;
    }

    public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
    {
        if (lensLength <= 0) return false;
        IsParallelProjection = false;
        Camera35mmLensLength = lensLength;
        return true;
    }

    public void ChangeToParallelProjection(bool symmetricFrustum) => IsParallelProjection = true;

    /// <summary>
    /// updateTargetLocation is ignored; this stub keeps no target.
    /// </summary>
    public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation) => CameraLocation = cameraLocation;

    public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation) => CameraDirection = cameraDirection;
}
