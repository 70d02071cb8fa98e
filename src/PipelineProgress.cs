namespace MiroNo.RhinoPlugin;

/// <summary>
/// One progress report of the publish pipeline: the stage, its completed fraction (NaN when unknown) and a status line.
/// </summary>
public readonly record struct PipelineProgress(PipelineStage Stage, double Fraction, string Message);
