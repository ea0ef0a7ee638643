/*
 * Builds fixed help content for each measuring tool from localized string resources: a one-line
 * summary, labelled readouts and icon-headed notes. The two records are plain label/detail and
 * icon/heading/body pairs for a view to bind to. The For factory picks the content by switching on
 * the tool. Notes shared between tools are reused static instances, and notes for a single tool
 * are built inline. A tool with no matching case gets an instance with only its tool set, the
 * default subtitle, an empty summary and empty lists.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;
using Galsanex.ViewModel.Map.Measuring;

namespace Galsanex.Wpf.Views.MapViews;

public sealed record MeasureHelpRow(string Label, string Detail);
public sealed record MeasureHelpNote(AppIcon Icon, string Heading, string Body);

/// <summary>
/// Help content for a measuring tool: a short description, the readouts it shows and notes about how it measures.
/// </summary>
public sealed class MeasureToolHelp
{
    public MeasureTool Tool { get; init; }
    /// <summary>
    /// Every instance keeps this shared subtitle, because the factory never overrides it.
    /// </summary>
    public string Subtitle { get; init; } = StringResources.MeasureHelpSubtitle;
    public string InShort { get; init; } = string.Empty;
    /// <summary>
    /// Readouts and Notes default to empty lists, so a view bound to an unknown tool's help shows
    /// no rows instead of meeting null.
    /// </summary>
    public IReadOnlyList<MeasureHelpRow> Readouts { get; init; } = new List<MeasureHelpRow>();
    public IReadOnlyList<MeasureHelpNote> Notes { get; init; } = new List<MeasureHelpNote>();

    /// <summary>
    /// These four notes are created once, when the class is first used, and the same instances
    /// appear in several tools' lists.
    /// </summary>
    private static readonly MeasureHelpNote HorizontalNote = new(AppIcon.Ruler, StringResources.MeasureNoteHorizontalHeading, StringResources.MeasureNoteHorizontalBody);
    private static readonly MeasureHelpNote GeodesicNote = new(AppIcon.Earth, StringResources.MeasureNoteGeodesicHeading, StringResources.MeasureNoteGeodesicBody);
    private static readonly MeasureHelpNote SnappingNote = new(AppIcon.Magnet, StringResources.MeasureNoteSnappingHeading, StringResources.MeasureNoteSnappingBody);
    private static readonly MeasureHelpNote UnitsNote = new(AppIcon.Settings, StringResources.MeasureNoteUnitsHeading, StringResources.MeasureNoteUnitsBody);

    /// <summary>
    /// Returns a new instance on every call. Distance and Polygon get the horizontal, geodesic,
    /// snapping and units notes. Circle replaces geodesic with a circle-math note. Path replaces
    /// snapping with a sampling note.
    /// </summary>
    public static MeasureToolHelp For(MeasureTool tool) => tool switch
    {
        MeasureTool.Distance => new MeasureToolHelp
        {
            Tool = tool,
            InShort = StringResources.MeasureDistanceInShort,
            Readouts = new List<MeasureHelpRow>
            {
                new(StringResources.MeasureReadoutTotalLength, StringResources.MeasureReadoutTotalLengthDetail),
                new(StringResources.MeasureReadoutSegments, StringResources.MeasureReadoutSegmentsDetail),
                new(StringResources.MeasureReadoutFinalHeading, StringResources.MeasureReadoutFinalHeadingDetail),
            },
            Notes = new List<MeasureHelpNote> { HorizontalNote, GeodesicNote, SnappingNote, UnitsNote }
        },
        MeasureTool.Circle => new MeasureToolHelp
        {
            Tool = tool,
            InShort = StringResources.MeasureCircleInShort,
            Readouts = new List<MeasureHelpRow>
            {
                new(StringResources.MeasureReadoutRadius, StringResources.MeasureReadoutRadiusDetail),
                new(StringResources.MeasureReadoutArea, StringResources.MeasureReadoutCircleAreaDetail),
                new(StringResources.MeasureReadoutCircumference, StringResources.MeasureReadoutCircumferenceDetail),
            },
            Notes = new List<MeasureHelpNote> { HorizontalNote, new(AppIcon.Circle, StringResources.MeasureNoteCircleMathHeading, StringResources.MeasureNoteCircleMathBody), SnappingNote, UnitsNote }
        },
        MeasureTool.Polygon => new MeasureToolHelp
        {
            Tool = tool,
            InShort = StringResources.MeasurePolygonInShort,
            Readouts = new List<MeasureHelpRow>
            {
                new(StringResources.MeasureReadoutArea, StringResources.MeasureReadoutPolygonAreaDetail),
                new(StringResources.MeasureReadoutPerimeter, StringResources.MeasureReadoutPerimeterDetail),
                new(StringResources.MeasureReadoutVertices, StringResources.MeasureReadoutVerticesDetail),
            },
            Notes = new List<MeasureHelpNote> { HorizontalNote, GeodesicNote, SnappingNote, UnitsNote }
        },
        MeasureTool.Path => new MeasureToolHelp
        {
            Tool = tool,
            InShort = StringResources.MeasurePathInShort,
            Readouts = new List<MeasureHelpRow>
            {
                new(StringResources.MeasureReadoutTracedLength, StringResources.MeasureReadoutTracedLengthDetail),
                new(StringResources.MeasureReadoutPoints, StringResources.MeasureReadoutPointsDetail),
            },
            Notes = new List<MeasureHelpNote> { HorizontalNote, GeodesicNote, new(AppIcon.Routeto, StringResources.MeasureNoteSamplingHeading, StringResources.MeasureNoteSamplingBody), UnitsNote }
        },
        _ => new MeasureToolHelp { Tool = tool },
    };
}
