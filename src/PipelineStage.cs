/*
 * Names the stages of a pipeline run, from exporting through placing, plus done and failed.
 */
namespace MiroNo.RhinoPlugin;

public enum PipelineStage
{
    Exporting,
    Uploading,
    Tiling,
    Storing,
    Placing,
    Done,
    Failed
}
