/*
 * Map button that removes one captured point from the parent MapFeatureViewModel. It removes the
 * selected vertex when there is one, and otherwise the most recently captured point.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

public class RemovePointButton : MapFeatureButton
{
    public RemovePointButton(MapFeatureViewModel parent) : base(parent, StringResources.MapFeature_RemoveButton,
                                 AppIcon.Poll)
    {
    }

    /// <summary>
    /// With no captured points nothing happens; with three points and no selected vertex, index 2
    /// is removed.
    /// </summary>
    protected override Task OnSelect()
    {
        // remove the last if none are selected
        if (Parent.CapturedPointsSource?.Count > 0)
            if (Parent.CapturedPointGeometries?.Count > 0 && Parent.SelectedVertex != null)
            {
                // Removal by point value is tried first; if that fails and the vertex index is
                // non-negative, the point is removed by index.
                if (!Parent.RemoveCapturedPoint(Parent.SelectedVertex.Point))
                    if (Parent.SelectedVertex.Index >= 0)
                        Parent.RemoveCapturedPointAt(Parent.SelectedVertex.Index);
            }
            else
                Parent.RemoveCapturedPointAt(Parent.CapturedPointsSource.Count - 1);

        return Task.CompletedTask;
    }

    public override void Invalidate() => Text = StringResources.MapFeature_RemoveButton;
}
