/*
 * Collects a Rhino document's project key, display name, path, earth anchor, latest stored import
 * and linked blocks, and passes them to the viewer panel in a single UpdateSplashState call.
 */
using System.Collections.Generic;
using Rhino;

namespace MiroNo.RhinoPlugin;

internal static class PlaceFlow
{
    public static void PushSplashState(ViewerPanel panel, RhinoDoc doc, bool reveal)
    {
        if (panel is null)
        {
            return;
        }

        if (doc is null)
        {
            // Without a document, the panel still gets a placeholder state: a "no-document" key,
            // empty strings, zero coordinates and an empty block list.
            panel.UpdateSplashState("no-document", string.Empty, string.Empty, 0, 0, 0, null, new List<RhinoDocumentContext.LinkedBlock>(), reveal);
            return;
        }

        var key = RhinoDocumentContext.ProjectKey(doc);
        var displayName = RhinoDocumentContext.DisplayName(doc);
        var lastImport = AssetStore.GetLatest(key);
        // The display name falls back from the document name to the latest import's name, then to
        // "Rhino Model".
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = lastImport?.Name ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "Rhino Model";
        }

        // The result of TryGetEarthAnchor is ignored, so the out values go to the panel either
        // way.
        RhinoDocumentContext.TryGetEarthAnchor(doc, out var lat, out var lon, out var alt);

        panel.UpdateSplashState(key, displayName, RhinoDocumentContext.DocumentPath(doc), lat, lon, alt, lastImport, RhinoDocumentContext.LinkedBlocks(doc), reveal);
    }
}
