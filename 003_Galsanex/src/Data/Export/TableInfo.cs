/*
 * Groups a table's column headers and SQL column text with its optional GeoPackage contents and
 * geometry-column rows.
 */
using System.Collections.Generic;
using Galsanex.Data.GeoPackage;
using Galsanex.ViewModel;

namespace Galsanex.Data.Export;

/// <summary>
/// Either GeoPackage row may be null.
/// </summary>
internal record TableInfo(
	IReadOnlyList<RecordDataColumnHeader> Headers,
	string ColumnSql,
	GeoPackageContents? ContentsRow,
	GeoPackageGeometryColumns? GeometryColumn);
