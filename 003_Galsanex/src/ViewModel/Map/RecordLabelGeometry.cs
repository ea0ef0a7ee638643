/*
 * A label point tied to a record's screen geometry that shares its click command and label offset
 * and keeps its own and the parent's label visibility in step.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.Map;

public class RecordLabelGeometry : ScreenGeometryViewModel
{
	public RecordLabelGeometry(RecordScreenGeometry parent, Point2D geometry)
		: base(parent.Map, geometry)
	{
		this.Parent = parent;
		this.ClickCommand = parent.ClickCommand;

		if (this.Parent.LabelOffset != null)
		{
			this.LabelOffset = this.Parent.LabelOffset;
		}

		// An offset stored in the record's metadata takes precedence over the parent's offset.
		if (parent.Data.MetaData?.LabelOffset is { } offset)
		{
			this.LabelOffset = offset;
		}
	}

	public override bool IsLabelVisible
	{
		get => base.IsLabelVisible;
		set
		{
			if (base.IsLabelVisible != value)
			{
				base.IsLabelVisible = value;

				// The check avoids rewriting the parent when it already matches.
				if (this.Parent.IsLabelVisible != value)
				{
					this.Parent.IsLabelVisible = value;
				}

				// The label point itself is visible only while its label is shown.
				this.IsVisible = value;
			}
		}
	}

	public RecordScreenGeometry Parent { get; }
}
