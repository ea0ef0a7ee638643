using System.Globalization;
using System.Text.RegularExpressions;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;

namespace Galsanex.Data.Export.Dxf;

public class DxfFileWriter(ILogger logger)
{
    public const string TitleBlockLayer = "Title Block";
    private const double SecondaryTextHeightRatio = 0.8;
    private const double AttributeVerticalSpacingMultiplier = 1.5;
    private const double DefaultTextHeight = 1.0;
    private const int MaxXDataLength = 255;

    private readonly ILogger _logger = logger;

    public async Task Write(string filePath, List<DxfEntityCreationInput> formattedRecords, Func<Point2D, Task<Coordinate>> coordinateTransform, CoordinateSystemInfo coordinateSystemInfo, bool isProjectedInImperialUnits, TitleBlockInfo titleBlockInfo)
    {
        var wkt = coordinateSystemInfo.Wkt;

        // Create DXF file
        var dxfFile = new DxfFile();
        dxfFile.Header.Version = DxfAcadVersion.R2018; // Use AutoCAD 2018 version with comprehensive entity and feature support
        // Set point display mode to show X marks (PDMODE=2)
        dxfFile.Header.PointDisplayMode = 2;

        // Create DXF entities from recordEntries
        var viewportInformation = new ViewportInformation();
        // The first transformed point georeferences the drawing: its drawing coordinate and its
        // longitude and latitude.
        Coordinate designPoint = null;
        Coordinate referencePoint = null;
        // Every transformed point widens the viewport bounds as a side effect, so the extent is
        // known only after all entities are created and must be read after this await.
        await CreateAndIncludeEntities(dxfFile, formattedRecords, async point =>
        {
            var projectedPoint = await coordinateTransform(point);
            viewportInformation.UpdateForCoordinate(projectedPoint);
            if (designPoint is null)
            {
                designPoint = projectedPoint;
                referencePoint = new Coordinate(point.X, point.Y);
            }
            return projectedPoint;
        });

        // Create folder if it doesn't exist, and delete existing export if it exists
        SetupFilePath(filePath);

        // Add geographic location metadata
        DxfGeoDataHandler.UpdateCRSInformation(dxfFile, wkt, designPoint, referencePoint);

        // Set drawing units based on coordinate system
        dxfFile.Header.DrawingUnits = isProjectedInImperialUnits ? DxfDrawingUnits.English : DxfDrawingUnits.Metric;

        // Adjust viewport for minimum height and width while preserving aspect ratio
        var minimumViewportDimension = GetMinimumViewportDimension(coordinateSystemInfo, isProjectedInImperialUnits);
        // Applied before width and height are read so that a single point or a tiny cluster still
        // gives a usable nonzero extent for text sizing and framing.
        viewportInformation.EnsureMinimumDimensions(minimumViewportDimension, minimumViewportDimension);
        var height = viewportInformation.Height;
        var width = viewportInformation.Width;

        // Scale labels and points based on viewport size so they render appropriately
        var featureCount = dxfFile.Entities.Count;
        // Runs before the title block is added, so only record labels are resized and the title
        // block text keeps the height passed to it.
        ScaleLabelsAndPointsToViewport(dxfFile, width, height, featureCount);

        // Title block needs more vertical space than CRS text before the viewport
        const double VerticalTextSpacingMultiplier = 1.2;
        // The height written into the active view is 1.2 times the content height, which leaves
        // room for the frame margin and title block below the data.
        var bottomSpacing = VerticalTextSpacingMultiplier * height;

        AddViewportInformation(dxfFile, viewportInformation);

        // Calculate density-aware text height for title block so it matches the content
        var textHeight = CalculateDensityAwareTextHeight(width, height, featureCount);

        // Add title block with project metadata at bottom
        AddTitleBlock(dxfFile, viewportInformation, titleBlockInfo, textHeight);

        // Save the file
        dxfFile.Save(filePath);

        // Find the model space block record handle before we make adjustments to the file
        var modelSpaceBlockRecordHandle = "FFFFFFFF"; // Default model space block record handle
        // The handle is read after Save, when the library has assigned handles; it then replaces
        // the MODEL_SPACE_BLOCK_RECORD_HANDLE placeholder in the text, and "FFFFFFFF" is used only
        // if no record name contains MODEL_SPACE.
        foreach (var blockRecord in dxfFile.BlockRecords)
        {
            if (blockRecord.Name.Contains("MODEL_SPACE"))
            {
                // Found the model space block record, use its handle
                modelSpaceBlockRecordHandle = blockRecord.Handle.ToString();
                break;
            }
        }

        // Post-processing rewrites the saved text, so it must run after Save; any change made to
        // dxfFile after this point never reaches the file.
        await ProcessCreatedFile(filePath, bottomSpacing, modelSpaceBlockRecordHandle);
    }

    private async Task CreateAndIncludeEntities(DxfFile dxfFile, List<DxfEntityCreationInput> formattedRecords, Func<Point2D, Task<Coordinate>> coordinateTransform)
    {
        var counter = 0;
        foreach (var record in formattedRecords)
        {
            var layerName = GetDxfLayerName(record);
            var sanitizedLayerName = GetSanitizedOrDefaultLayerName(layerName);

            // Fallback to full record style (which cascades through record type), then directly to record type
            var colorHex = record.Record.Color ?? record.Record.RecordType.Color;
            var color = ColorHexToColor(colorHex);
            var layerOpacity = record.Record.Style?.Opacity ?? record.Record.RecordType?.Style?.Opacity;

            foreach (var geom in record.Geometries)
            {
                // The counter keeps running across records, so block names stay unique even when
                // two records sanitize to the same layer name.
                var blockName = $"GALSANEX_{sanitizedLayerName}_{counter++}";

                // For polygon fills, create a custom hatch layer since block rendering doesn't support transparency
                var blockResult = await DxfGeometryToEntitiesConverter.ConvertToBlock(blockName, record.Record.Name, geom, record.TraitAttributes ?? [], coordinateTransform, color, sanitizedLayerName, DefaultTextHeight);

                // Log warning if block geometry conversion failed, otherwise set everything up
                if (blockResult == null)
                {
                    _logger.LogWarning("Failed to convert geometry to block for {recordName}", record.Record.Name);
                    continue;
                }

                // Apply opacity to all non-attribute entities within the block
                foreach (var entity in blockResult.Block.Entities)
                {
                    // Skip attribute definitions - they don't support transparency and would be hidden
                    if (entity is DxfAttributeDefinition)
                    {
                        continue;
                    }

                    // A record or type opacity applies to every non-attribute entity; without one,
                    // only hatches get the default of 0.4 and other entities keep their own
                    // transparency.
                    if (layerOpacity != null)
                    {
                        entity.Transparency = ConvertOpacityToDxf(layerOpacity.Value);
                    }
                    else if (entity is DxfHatch)
                    {
                        entity.Transparency = ConvertOpacityToDxf(0.4);
                    }
                }

                // Add GALSANEX extended data to the INSERT so Civil3D can identify it
                var recordData = record.FormattedRecordFieldsData ?? string.Empty;
                // XData string must be <= 255 chars
                var truncatedData = recordData.Length > MaxXDataLength ? $"{recordData.AsSpan(0, 252)}..." : recordData;
                var xdataString = new DxfXDataApplicationItemCollection([])
                {
                    new DxfXDataString(truncatedData)
                };
                blockResult.Insert.XData.Add("Galsanex", xdataString);

                // Add block to DXF structures
                var finalBlockRecord = new DxfBlockRecord(blockResult.Block.Name);
                dxfFile.BlockRecords.Add(finalBlockRecord);
                dxfFile.Blocks.Add(blockResult.Block);

                // Add INSERT to entities
                dxfFile.Entities.Add(blockResult.Insert);
            }
        }
    }

    // Delete any existing file and ensure the directory exists before writing
    private void SetupFilePath(string filePath)
    {
        // The file is deleted only after entity creation succeeds, so a failure during conversion
        // leaves any earlier export in place.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        var directory = Path.GetDirectoryName(filePath);
        // When the path has no directory part, nothing is created and the file is written relative
        // to the working directory.
        if (!Directory.Exists(directory) && directory != null)
        {
            _logger.LogInformation("Creating CAD export directory: {directory}", directory);
            Directory.CreateDirectory(directory);
        }
    }

    private static void ScaleLabelsAndPointsToViewport(DxfFile dxfFile, double width, double height, int featureCount)
    {
        // Calculate density-aware, viewport-proportional parameters
        var scaledTextHeight = CalculateDensityAwareTextHeight(width, height, featureCount);
        dxfFile.Header.PointDisplaySize = scaledTextHeight;

        // Label offset should be proportional to viewport height
        var labelOffset = 0.001 * height;

        // Calculate secondary attribute vertical spacing from text height
        var attributeVerticalSpacing = scaledTextHeight * AttributeVerticalSpacingMultiplier;

        // Scale and reposition INSERT entity attributes (block instance attributes)
        foreach (var entity in dxfFile.Entities)
        {
            if (entity is DxfInsert insert && insert.HasAttributes)
            {
                ScaleInsertAttributes(insert, scaledTextHeight, labelOffset, attributeVerticalSpacing);
            }
        }

        // Scale and reposition block attribute definitions (block template attributes)
        foreach (var block in dxfFile.Blocks)
        {
            if (block.HasAttributeDefinitions)
            {
                ScaleBlockAttributeDefinitions(block, scaledTextHeight, labelOffset, attributeVerticalSpacing);
            }
        }
    }

    private static void ScaleInsertAttributes(DxfInsert insert, double scaledTextHeight, double labelOffset, double attributeVerticalSpacing)
    {
        var attributes = insert.Attributes.ToList();
        if (attributes.Count == 0) return;

        // Get the original primary attribute location (first attribute)
        var firstAttribute = attributes[0];
        // The offset is added once to the first attribute's position, and every attribute is lined
        // up on that X, so earlier X offsets of later attributes are discarded.
        var originalX = firstAttribute.Location.X + labelOffset;
        var originalY = firstAttribute.Location.Y + labelOffset;

        // Scale and reposition each attribute
        for (var i = 0; i < attributes.Count; i++)
        {
            var attribute = attributes[i];
            // Each attribute after the first sits one spacing lower; with a text height of 2 the
            // spacing is 3, so rows fall at Y, Y-3, Y-6.
            var currentY = originalY - (i * attributeVerticalSpacing);

            if (i == 0)
            {
                // Primary attribute: scaled height at primary scale
                attribute.TextHeight = scaledTextHeight;
            }
            else
            {
                // Secondary attributes: reduced height (80% of primary)
                attribute.TextHeight = (scaledTextHeight * SecondaryTextHeightRatio);
            }

            // Set all attributes to the same X position, with decreasing Y positions
            attribute.Location = new DxfPoint(originalX, currentY, attribute.Location.Z);
        }
    }

    private static void ScaleBlockAttributeDefinitions(DxfBlock block, double scaledTextHeight, double labelOffset, double attributeVerticalSpacing)
    {
        // Only scale attribute definitions (which create INSERT attributes)
        var attributeDefinitions = block.Entities.OfType<DxfAttributeDefinition>().ToList();
        if (attributeDefinitions.Count == 0) return;

        // Get the original primary attribute definition location (first attribute definition)
        var firstAttrDef = attributeDefinitions[0];
        var originalX = firstAttrDef.Location.X + labelOffset;
        var originalY = firstAttrDef.Location.Y + labelOffset;

        // Scale and reposition each attribute definition
        for (var i = 0; i < attributeDefinitions.Count; i++)
        {
            var attributeDefinition = attributeDefinitions[i];
            var currentY = originalY - (i * attributeVerticalSpacing);

            if (i == 0)
            {
                // Primary attribute: scaled height at primary scale
                attributeDefinition.TextHeight = scaledTextHeight;
            }
            else
            {
                // Secondary attributes: reduced height (80% of primary)
                attributeDefinition.TextHeight = (scaledTextHeight * SecondaryTextHeightRatio);
            }

            // Set all attribute definitions to the same X position, with decreasing Y positions
            attributeDefinition.Location = new DxfPoint(originalX, currentY, attributeDefinition.Location.Z);
        }
    }

    /// <summary>
    /// Calculates a text height proportional to viewport size but inversely proportional to feature density.
    /// Uses area per feature to normalize, so sparse datasets get larger text and dense datasets get smaller text.
    /// Clamped between 0.05% and 0.8% of viewport's smaller dimension.
    /// </summary>
    private static double CalculateDensityAwareTextHeight(double viewportWidth, double viewportHeight, int featureCount)
    {
        // An empty drawing or a degenerate extent returns the fixed default of 1.0 instead of
        // dividing by zero.
        if (featureCount <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return DefaultTextHeight;
        }

        var viewportArea = viewportWidth * viewportHeight;

        // Average area per feature determines how much space each feature has
        var areaPerFeature = viewportArea / featureCount;

        // Convert to a linear scale: sparser features get larger text relative to viewport
        var densityFactor = Math.Sqrt(areaPerFeature) * 0.06; // 0.06 is a scaling constant

        // Target text height as percentage of viewport
        var minTargetPercent = Math.Min(viewportWidth, viewportHeight) * 0.0005;

        // maximum of 0.8% of viewport
        var maxTargetPercent = Math.Min(viewportWidth, viewportHeight) * 0.008;

        // Clamp between bounds
        return Math.Clamp(densityFactor, minTargetPercent, maxTargetPercent);
    }

    private static async Task ProcessCreatedFile(string filePath, double adjustedHeightForViewPort, string modelSpaceBlockRecordHandle)
    {
        // Post processing to inject viewport information into the file and fix some struggles we had with attributes
        var allText = await File.ReadAllTextAsync(filePath);
        // View height and aspect ratio written into the active viewport
        var viewHeight = 2.2;
        var actiIndex = allText.IndexOf("*ACTIVE");
        if (actiIndex != -1)
        {
            // The file must first be saved with the view entry present, so that the *ACTIVE name
            // and its group-42 line exist in the text; the height (40) and aspect ratio (41) are
            // spliced in just before the group-42 line. The search starts at the *ACTIVE index so
            // an earlier match elsewhere in the file is not used.
            var index = allText.IndexOf(" 42\r\n50.0", actiIndex);
            allText = allText.Insert(index, string.Create(CultureInfo.InvariantCulture, $" 40\r\n{adjustedHeightForViewPort}\r\n 41\r\n{viewHeight}\r\n"));
        }

        // Remove Z coordinates that were written as NaN
        allText = allText.Replace(" 30\r\nNaN\r\n", "");

        // Set the model space block record handle to the actual value
        allText = allText.Replace("MODEL_SPACE_BLOCK_RECORD_HANDLE", modelSpaceBlockRecordHandle);

        await File.WriteAllTextAsync(filePath, allText);
    }

    private static void AddViewportInformation(DxfFile dxfFile, ViewportInformation viewportInformation)
    {
        // Add viewport information to the DXF file
        var viewportDxf = new DxfViewPort("*ACTIVE");
        viewportDxf.ViewCenter = new DxfPoint(
            viewportInformation.CenterX,
            viewportInformation.CenterY,
            0
        );
        dxfFile.ActiveViewPort = viewportDxf;
    }

    private static void AddTitleBlock(DxfFile dxfFile, ViewportInformation viewportInformation, TitleBlockInfo titleBlockInfo, double textHeight)
    {
        var secondaryTextHeight = textHeight * SecondaryTextHeightRatio;

        // Build rows of text for title block
        var primaryText = titleBlockInfo.ProjectName ?? "Untitled Project";

        var primaryRowHeight = textHeight * 1.8;
        var secondaryRowHeightValue = textHeight * 1.35;
        // Row pitch is 2.8 times the text height value, and text heights are 1.8 and 1.35 times
        // the base height; e.g. base 1 gives primary text 1.8 in a 5.04 row and secondary text
        // 1.35 in 3.78 rows.
        var secondaryTextFontSize = secondaryRowHeightValue * 2.8;
        var primaryTextFontSize = primaryRowHeight * 2.8;

        // Build secondary text rows
        var secondaryRows = new List<(string text, double rowHeight, double txtHeight)>
        {
            ($"CRS: {titleBlockInfo.CoordinateSystemName ?? "Unknown"}", secondaryTextFontSize, secondaryRowHeightValue),
            ($"EPSG: {titleBlockInfo.EpsgCode}", secondaryTextFontSize, secondaryRowHeightValue),
            ($"Units: {(titleBlockInfo.IsImperialUnits ? "Imperial (ft)" : "Metric (m)")}", secondaryTextFontSize, secondaryRowHeightValue),
            ($"Exported: {titleBlockInfo.ExportDate:yyyy-MM-dd HH:mm}", secondaryTextFontSize, secondaryRowHeightValue),
            ("Generated with Galsanex Mapping Software", secondaryTextFontSize, secondaryRowHeightValue)
        };

        var rows = new List<(string text, double rowHeight, double txtHeight)> { (primaryText, primaryTextFontSize, primaryRowHeight) };
        rows.AddRange(secondaryRows);

        // Sum of all row pitches; with base height 1 this is 5.04 + 5 x 3.78 = 23.94.
        var titleBlockHeight = rows[0].rowHeight + secondaryRows.Sum(r => r.rowHeight);

        // CHARACTER WIDTH ESTIMATION
        // DXF text doesn't have built-in width measurement, so we estimate based on character length
        // and font height. CharWidthFactor determines proportion of font height used for width
        var charWidthFactor = 1.0;

        // Estimate total text width to calculate title block width
        var estimatedPrimaryWidth = primaryText.Length * primaryRowHeight * charWidthFactor;
        // estimate total text width for secondary text
        var estimatedSecondaryWidth = secondaryRows.Max(r => r.text.Length * r.txtHeight * charWidthFactor);
        // pad on each side of longest secondary text
        var padding = secondaryTextHeight * 2;
        var titleBlockWidth = Math.Max(estimatedPrimaryWidth, estimatedSecondaryWidth) + padding;

        // The margin around the data is the larger of 5% of the view height and three text
        // heights, so a very flat extent still gets room around the drawing.
        var minFrameUnitSize = Math.Max(viewportInformation.Height * 0.05, textHeight * 3);

        var frameLeft = viewportInformation.MinX - minFrameUnitSize;
        var frameRight = viewportInformation.MaxX + minFrameUnitSize;
        // The bottom margin also holds the title block, so the frame extends down below the data
        // by its full height.
        var frameBottom = viewportInformation.MinY - minFrameUnitSize - titleBlockHeight;
        var frameTop = viewportInformation.MaxY + minFrameUnitSize;

        var frameWidth = frameRight - frameLeft;

        // Widen the frame if needed so the title block fits
        if (frameWidth < titleBlockWidth)
        {
            var shortageWidth = titleBlockWidth - frameWidth;
            frameLeft -= shortageWidth / 2;
            frameRight += shortageWidth / 2;
        }

        // Title block occupies the right side of the bottom margin
        var titleBlockLeft = frameRight - titleBlockWidth;

        // Outer frame
        var titleBlockTop = frameBottom + titleBlockHeight;
        var border = new DxfLwPolyline(
            [
                new DxfLwPolylineVertex { X = frameLeft, Y = frameBottom },
                new DxfLwPolylineVertex { X = frameRight, Y = frameBottom },
                new DxfLwPolylineVertex { X = frameRight, Y = frameTop },
                new DxfLwPolylineVertex { X = frameLeft, Y = frameTop }
            ])
        {
            IsClosed = true
        };
        border.Layer = TitleBlockLayer;
        border.Color24Bit = 0;
        dxfFile.Entities.Add(border);

        // Horizontal divider separating CRS text from title block
        var crsDivider = new DxfLine
        {
            P1 = new DxfPoint(frameLeft, titleBlockTop, 0),
            P2 = new DxfPoint(frameRight, titleBlockTop, 0)
        };
        crsDivider.Layer = TitleBlockLayer;
        crsDivider.Color24Bit = 0;
        dxfFile.Entities.Add(crsDivider);

        // Vertical divider on the left side of title block
        var verticalDivider = new DxfLine
        {
            P1 = new DxfPoint(titleBlockLeft, frameBottom, 0),
            P2 = new DxfPoint(titleBlockLeft, titleBlockTop, 0)
        };
        verticalDivider.Layer = TitleBlockLayer;
        verticalDivider.Color24Bit = 0;
        dxfFile.Entities.Add(verticalDivider);

        // Add title block text (anchored at bottom-left of title block)
        var textX = titleBlockLeft + secondaryTextHeight;

        // Position text with room for descenders (g, j, p, q, y) and subscripts.
        // Descenders typically extend ~22% of cap height below baseline, so add half textHeight of space.
        var currentRowTop = titleBlockTop;

        void AddTextRow(string text, double rowH, double txtHeight, bool addSeparator = true)
        {
            // The baseline sits half a text height below the row's middle, leaving space beneath
            // for descenders inside the row.
            var textY = currentRowTop - rowH / 2 - txtHeight * 0.5;
            var textEntity = new DxfText
            {
                Value = DxfGeometryToEntitiesConverter.SanitizeDxfText(text),
                Location = new DxfPoint(textX, textY, 0),
                TextHeight = txtHeight
            };
            textEntity.Layer = TitleBlockLayer;
            textEntity.Color24Bit = 0;
            dxfFile.Entities.Add(textEntity);

            currentRowTop -= rowH;

            if (addSeparator)
            {
                var rowSeparator = new DxfLine
                {
                    P1 = new DxfPoint(titleBlockLeft, currentRowTop, 0),
                    P2 = new DxfPoint(frameRight, currentRowTop, 0)
                };
                rowSeparator.Layer = TitleBlockLayer;
                rowSeparator.Color24Bit = 0;
                dxfFile.Entities.Add(rowSeparator);
            }
        }

        // Primary text
        AddTextRow(rows[0].text, rows[0].rowHeight, rows[0].txtHeight);

        // Secondary text rows
        for (int i = 0; i < secondaryRows.Count; i++)
        {
            var row = secondaryRows[i];
            // The last row gets no separator because the outer frame's bottom edge already closes
            // it.
            var isLastRow = i == secondaryRows.Count - 1;
            AddTextRow(row.text, row.rowHeight, row.txtHeight, !isLastRow);
        }
    }

    private static double GetMinimumViewportDimension(CoordinateSystemInfo coordinateSystemInfo, bool isProjectedInImperialUnits)
    {
        // Parse the WKT to determine if this is a projected coordinate system
        var wkt = coordinateSystemInfo.Wkt;
        var factory = new CoordinateSystemFactory();
        // The WKT is parsed again here only to tell projected systems from geographic ones; the
        // unit flag alone does not decide this.
        var coordinateSystem = factory.CreateFromWkt(wkt);

        // Check if it's a projected coordinate system by examining the type
        var isProjected = coordinateSystem is ProjectedCoordinateSystem;

        if (!isProjected)
        {
            // Geographic coordinate systems use degrees
            return 0.0001; // Minimum dimension for geographic coordinates (0.0001° ≈ 11m at equator)
        }

        // Projected coordinate systems use linear units
        if (isProjectedInImperialUnits)
        {
            return 30; // 30 feet minimum
        }

        else
        {
            return 10; // 10 meters minimum
        }
    }

    private static string GetDxfLayerName(DxfEntityCreationInput record)
    {
        // Use DXF layer override if available, otherwise fall back to record type name
        return !string.IsNullOrEmpty(record.DxfLayerOverride)
            ? record.DxfLayerOverride
            : record.Record.RecordType.Name;
    }

    private static string GetSanitizedOrDefaultLayerName(string sheetName)
    {
        var sanitizedName = sheetName;
        if (!string.IsNullOrWhiteSpace(sanitizedName))
        {
            // Strips characters not allowed in layer names; a name made only of such characters
            // becomes "Unknown" through the final check.
            sanitizedName = Regex.Replace(sanitizedName, @"[<>/\\\"":;\?\*\|\=''“‘”]+", "");

            if (sanitizedName.Length > MaxXDataLength)
            {
                sanitizedName = sanitizedName.Substring(0, MaxXDataLength);
            }

            // Trimmed after truncation, so the result can be shorter than 255 when the cut lands
            // on spaces.
            sanitizedName = sanitizedName.Trim();
        }
        else
        {
            sanitizedName = "Unknown";
        }

        // If the sheetName results in an empty string, return a default name
        return string.IsNullOrWhiteSpace(sanitizedName) ? "Unknown" : sanitizedName;
    }

    private static int ColorHexToColor(string colorHex)
    {
        int ParseHex(string hex) => int.Parse(hex, NumberStyles.HexNumber);
        colorHex = colorHex.Replace("#", "");
        // When the string has at least six digits, only the last six are parsed, so an 8-digit
        // ARGB value like "#80FF0000" drops its alpha and gives 0xFF0000. Shorter strings are
        // parsed as they are.
        return colorHex.Length >= 6 ? ParseHex(colorHex[^6..]) : ParseHex(colorHex);
    }

    /// <summary>
    /// Converts an opacity value (0.1-1.0) to DXF's Transparency integer format.
    /// DXF Transparency uses the value 33554432 (0x02000000) as a flag for "transparency is set",
    /// with the lower 8 bits encoding the alpha value: 0=fully transparent, 255=fully opaque.
    /// </summary>
    private static int ConvertOpacityToDxf(double opacity)
    {
        // Input is clamped to 0.1 to 1.0, so a zero opacity still leaves entities faintly visible.
        // Example: 0.4 gives alpha (int)102 = 0x66, returned as 0x02000066.
        opacity = Math.Clamp(opacity, 0.1, 1.0);
        var alpha = (int)(opacity * 255);
        return 0x02000000 | alpha;
    }
}
