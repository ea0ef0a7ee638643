/*
 * Handles the map-feature finish button. Selecting it checks the point count against the geometry
 * type: a line needs at least 2 points and a polygon at least 3. It then passes a copy of the
 * captured points to the parent's completion notification. If no subscriber marks that event
 * handled, it opens the new-record screen with the points prefilled. The finally block always
 * clears the map's active feature on the UI thread. Invalidate enables the button only when the
 * points differ from the snapshot taken at construction.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Galsanex.Storage.Model.TraitValueTypes;

using Microsoft.Extensions.Logging;

using System.Threading.Tasks;

using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

public class CompleteCaptureButton : MapFeatureButton
{
  /// <summary>
  /// Blocks a second select while one is in progress. It is set only after validation passes and is
  /// cleared in the finally block.
  /// </summary>
  private bool _handlingSelect;
  /// <summary>
  /// Snapshot of the points that exist when the button is created, used as the baseline in
  /// Invalidate.
  /// </summary>
  private readonly Point2D[] _originalLastCaptured;

  public CompleteCaptureButton(MapFeatureViewModel parent) : base(parent, StringResources.MapFeature_FinishButton, icon: AppIcon.Tick)
  {
    _originalLastCaptured = parent.CapturedPointsSource.Items.ToArray();
  }

  protected override async Task OnSelect()
  {
    if (_handlingSelect)
    {
      Logger.LogWarning("Complete capture is already being handled");
      return;
    }

    if (Parent.Type == GeoSpatialValueTypes.Line && Parent.CapturedPointsSource.Count < 2)
    {
      await ToastNotification.ShowError(StringResources.MapFeature_InvalidLineMessage);
    }
    else if (Parent.Type == GeoSpatialValueTypes.Polygon && Parent.CapturedPointsSource.Count < 3)
    {
      await ToastNotification.ShowError(StringResources.MapFeature_InvalidPolygonMessage);
    }
    else
    {
      _handlingSelect = true;

      try
      {
        // This branch runs with zero points only for types other than line or polygon, because
        // those types fail the count checks above.
        if (Parent.CapturedPointsSource.Count == 0)
        {
          var addButton = Parent.MappingButtons.OfType<AddPointButton>().FirstOrDefault();
          if (addButton != null)
          {
            addButton.SelectCommand.Execute(null);
          }
          else
          {
            var moveButton = Parent.MappingButtons.OfType<MovePointButton>().FirstOrDefault();
            moveButton?.SelectCommand.Execute(null);
          }
        }

        // The count is read again because running the add or move command above may have changed
        // the points.
        if (Parent.CapturedPointsSource?.Count > 0)
        {
          // The same copy goes to both the event and the record screen.
          List<Point2D> geometryCapture = [.. Parent.CapturedPointsSource.Items];
          var completeCaptureEvt = new CompleteCaptureEventArgs(aborted: false, prepopulatedGeometry: geometryCapture);
          await Parent.NotifyCompleteCapture(completeCaptureEvt).ConfigureAwait(false);

          // A handled event skips the record screen, but the finally block still clears the active
          // feature.
          if (completeCaptureEvt.Handled)
          {
            Logger.LogDebug("Active feature completion handled externally");
            return;
          }

          // only show here if not already passed in from WMS Feature Layer capture
          Logger.LogInformation("Showing record edit screen after completing geometry capture");
          var message = ContextualRecordTypes.GetNewRecordTypeScreenMessage(Parent.RecordType, Parent.RecordBeingEdited);
          message.PrePopulatedGeoSpatial = geometryCapture;

          // Invalidate the active feature
          await Parent.Map.App.InvokeOnUIAsync(() =>
          {
            Parent.Map.ActiveMapFeature = null;
          });
          await message.Show().ConfigureAwait(false);
        }
        else
        {
          await ToastNotification.ShowWarning(string.Format(StringResources.MapFeature_CancelledNoDataPointsFormat, Parent.RecordType.Name));
        }
      }
      finally
      {
        _handlingSelect = false;

        await Parent.Map.App.InvokeOnUIAsync(() =>
        {
          Parent.Map.ActiveMapFeature = null;
        });
      }
    }
  }

  public override void Invalidate()
  {
    // For now we should only enable it if the points were modified at all, there are more triggers that don't mean a modification
    var currentPoints = Parent.CapturedPointsSource.Items.ToList();
    // A count change enables the button at once, for example 3 original points against 4 now.
    if (_originalLastCaptured.Length != Parent.CapturedPointsSource.Count)
    {
      IsEnabled = true;
      return;
    }
    for(var i = 0; i < _originalLastCaptured.Length; ++i)
    {
      // With equal counts, any differing position enables the button. Only an identical sequence
      // leaves it disabled.
      if (_originalLastCaptured[i] != currentPoints[i])
      {
        IsEnabled = true;
        return;
      }
    }
    IsEnabled = false;
  }
}
