using CommunityToolkit.Mvvm.Input;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.Geometry; using Galsanex.Data;

using Microsoft.Extensions.Logging;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

using System.Linq;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map;

public class ActiveEditableVertexViewModel : ScreenGeometryViewModel
{
	public ActiveEditableVertexViewModel(MapFeatureViewModel activeMapFeature, Point2D point)
		: base(activeMapFeature.GeoLocator, activeMapFeature.Map.Settings, point, activeMapFeature.Logger)
	{
		ActiveMapFeature = activeMapFeature;
		ClickCommand = new AsyncRelayCommand(OnClick);
	}

	public MapFeatureViewModel ActiveMapFeature { get; }
	public Point2D Point => (Point2D)Geometry;
	public int Index => ActiveMapFeature.GetIndex(this);

	public override bool IsSelected
	{
		get => base.IsSelected;
		set
		{
			// Selection is refused while recording; deselecting is still allowed.
			if (value && ActiveMapFeature.GetIsRecording()) return; // don't allow selection... if you want to cancel recording use the context menu
			if (value != base.IsSelected)
			{
				base.IsSelected = value;

				if (value)
				{
					// Selecting this vertex deselects every other captured vertex, so at most one
					// is selected.
					if (ActiveMapFeature.CapturedPointGeometries != null)
						foreach (var vertex in ActiveMapFeature.CapturedPointGeometries)
							vertex.IsSelected = vertex == this;
				}
				else
				{
					// Self-assignment is harmless: the value now equals base.IsSelected, so the
					// setter does nothing further.
					IsSelected = false;
				}

				if (value)
					ActiveMapFeature.SelectedVertex = this;
			}
		}
	}

	private async Task OnClick()
	{
		// A tap on an already selected vertex first offers the menu; only an unhandled request
		// falls through to reselect.
		if (IsSelected)
		{
			var eventArgs = new HandledEventArgs();
			await RaiseShowMenuRequest(eventArgs).ConfigureAwait(false);

			if (eventArgs.Handled)
				return;
		}

		IsSelected = true;
	}

	public void DragVertexToPoint(Point2D dragPoint, int? originalIndex = null)
	{
		// The ring is updated while Geometry still holds the vertex's old point, which the update
		// looks up. Callers pass originalIndex when the live Index may have shifted, e.g. ring
		// closing vertex 0.
		UpdateActiveGeometryToDragPoint(this, dragPoint, originalIndex ?? Index);
		Geometry = dragPoint;
	}

	public static void UpdateActiveGeometryToDragPoint(ActiveEditableVertexViewModel selectedVertex, Point2D dragPoint, int originalIndex)
	{
		var _log = selectedVertex.Logger;

		// update active (captured) geometry
		if (selectedVertex.ActiveMapFeature.ActiveGeometry?.Geometry is Polygon2D activePolygon)
		{
			// Only single-ring polygons are edited; other shapes are logged and left unchanged.
			if (activePolygon.Rings?.Count != 1)
			{
				_log.LogError("Multi ring polygon editing is not supported");
				return;
			}

			var clickPoint = selectedVertex.Geometry as Point2D;
			var removeIndex = activePolygon.Rings[0].IndexOf(clickPoint);
			// If the dragged point is not found in the ring, the vertex index is used instead.
			if (removeIndex < 0) removeIndex = selectedVertex.Index;
			var activePoints = activePolygon.Rings[0].ToList();

			// if 0 was tapped and we are dragging, modify the last point too so the ring stays closed
			// need to pass the original index to the function because the index "0" gets changed to "count-1" in the ActiveEditableVertexViewModel property
			if (removeIndex == 0 && originalIndex == 0)
				activePoints[^1] = dragPoint;

			// A new Polygon2D is assigned rather than mutated so the geometry change is observed.
			activePoints[removeIndex] = dragPoint;
			var newGeometry = new Polygon2D(activePoints);
			selectedVertex.ActiveMapFeature.ActiveGeometry.Geometry = newGeometry;
			selectedVertex.ActiveMapFeature.InvalidateHelpText();
		}
		else if (selectedVertex.ActiveMapFeature.ActiveGeometry?.Geometry is Line2D activeLine)
		{
			if (activeLine.Points is null || activeLine.Points.Count == 0)
			{
				_log.LogError("No points in line to edit");
				return;
			}

			var index = selectedVertex.Index;
			// A vertex no longer found in the feature is ignored.
			if (index < 0) return;
			var activePoints = activeLine.Points.ToList();
			activePoints[index] = dragPoint;
			selectedVertex.ActiveMapFeature.ActiveGeometry.Geometry = new Line2D(activePoints);
			selectedVertex.ActiveMapFeature.InvalidateHelpText();
		}
		else if (selectedVertex.ActiveMapFeature.ActiveGeometry != null)
		{
			// Point features have no line or area geometry to sync, so only other types log an
			// error.
			if (selectedVertex.ActiveMapFeature.Type != TraitValueTypes.GeoSpatialValueTypes.Point)
				_log.LogError("Failed to synchronize vertex drag with line/area geometry");
		}
	}
}
