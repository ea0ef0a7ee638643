/*
 * Writes geographic data into an IxMilia DxfFile. UpdateCRSInformation registers two application
 * IDs, links each model space block record to an extension dictionary, and appends one
 * DxfCustomGeoData object. That object writes nothing when it is built. When the library writes
 * Objects, it calls AddValuePairs, which emits a dictionary, an XRECORD, two more dictionaries, a
 * GEODATA object carrying the WKT and the two points, and a sort table. All counted handles come
 * from one starting value and are written as uppercase hexadecimal, and the model space owner is
 * written as the literal placeholder text.
 */
using IxMilia.Dxf;
using IxMilia.Dxf.Objects;

using NetTopologySuite.Geometries;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using static IxMilia.Dxf.Objects.DxfObject;

namespace Galsanex.Data.Export.Dxf
{
    /// <summary>
    /// Handles parsing and writing DXF geo data from scratch.
    /// Includes the X records and Geo Data dictionaries.
    /// </summary>
    public static class DxfGeoDataHandler
    {
        /// <summary>
        /// Written as is, in place of a handle, in the three spots that refer to the model space
        /// block record: the first dictionary's owner, the GEODATA host block and the sort table's
        /// block.
        /// </summary>
        public const string ModelSpaceBlockRecordHandlePlaceholder = "MODEL_SPACE_BLOCK_RECORD_HANDLE";

        /// <summary>
        /// Adds geographic data to the drawing. Call once per file: every call reuses the same
        /// starting handle and would add duplicate application IDs and dictionaries.
        /// The design point is a drawing coordinate and the reference point its longitude and
        /// latitude (X and Y); without them a fixed point in UTM zone 16N is written.
        /// </summary>
        public static void UpdateCRSInformation(DxfFile dxfFile, string wkt, Coordinate designPoint = null, Coordinate referencePoint = null)
        {
            // With this start the objects below use handles 186A0 through 186A5.
            ulong initialHandle = 100000;

            dxfFile.ApplicationIds.Add(new DxfAppId("ADE_PROJECTION"));
            dxfFile.ApplicationIds.Add(new DxfAppId("MapGWS"));

            // Add X-data into block records
            foreach (var entity in dxfFile.BlockRecords)
            {
                // This is a substring match, so every block record whose name contains MODEL_SPACE
                // gets the reference, and all of them point to the same starting handle.
                if (entity.Name.Contains("MODEL_SPACE"))
                {

                    // Group 360 inside an ACAD_XDICTIONARY group is the hard-owner pointer to the
                    // record's extension dictionary, here the dictionary DxfCustomGeoData writes
                    // at the starting handle.
                    var pairs = new List<IDxfCodePairOrGroup>()
                    {
                        { new DxfCodePair(360, initialHandle.GetHex()) }
                    };

                    DxfCodePairGroup pairGroup = new DxfCodePairGroup("ACAD_XDICTIONARY", pairs);

                    entity.ExtensionDataGroups.Add(pairGroup);
                }
            }

            // Add dictionary/XRecord with WKT
            dxfFile.Objects.Add(new DxfCustomGeoData(wkt, initialHandle,
                designPoint ?? new Coordinate(500000.0, 4516555.550949695), referencePoint ?? new Coordinate(-87.0, 40.8)));
        }

        /// <summary>
        /// Formats a handle as uppercase hexadecimal with no prefix or padding, the form DXF
        /// handles take: 100000 becomes 186A0.
        /// </summary>
        private static string GetHex(this ulong value)
        {
            return value.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles creating new geo data and x records with CRS WKT.
        /// </summary>
        private class DxfCustomGeoData : DxfObject
        {

            string _wkt;
            ulong _initialHandle;
            /// <summary>
            /// Holds the last handle handed out, because IncreaseAndRetrieveHandle increments it
            /// before returning.
            /// </summary>
            ulong _currentHandle;
            /// <summary>
            /// This is fixed once in the constructor, so the first dictionary's ACAD_GEOGRAPHICDATA
            /// entry and the GEODATA object carry the same handle.
            /// </summary>
            string _geoDataHandle;
            Coordinate _designPoint;
            Coordinate _referencePoint;

            public DxfCustomGeoData(string wkt, ulong handle, Coordinate designPoint, Coordinate referencePoint)
            {
                this._wkt = wkt;
                this._designPoint = designPoint;
                this._referencePoint = referencePoint;
                this._initialHandle = handle;
                this._currentHandle = handle;
                // Takes the first handle after the start (186A1 by default) for GEODATA before any
                // pairs are written.
                this._geoDataHandle = IncreaseAndRetrieveHandle();
            }

            /// <summary>
            /// Reports the object to the library as a dictionary, while the pairs below write six
            /// objects in one run.
            /// </summary>
            public override DxfObjectType ObjectType
            {
                get { return DxfObjectType.Dictionary; }
            }

            /// <summary>
            /// Each call advances the counter. A second write therefore gives the sort table, the
            /// XRECORD and the two later dictionaries new handles, while the first dictionary and
            /// GEODATA keep theirs. With the default start, the first dictionary is 186A0, GEODATA
            /// 186A1, the sort table 186A2, the XRECORD 186A3, and the next two dictionaries 186A4
            /// and 186A5.
            /// </summary>
            protected override void AddValuePairs(List<IxMilia.Dxf.DxfCodePair> pairs, IxMilia.Dxf.DxfAcadVersion version, bool outputHandles, bool writeXData)
            {
                // New handle
                string dict2x = IncreaseAndRetrieveHandle();

                // The first dictionary takes the starting handle that the block record's extension
                // data points to, and its owner (330) is the model space placeholder.
                pairs.Add(new DxfCodePair(0, "DICTIONARY"));
                pairs.Add(new DxfCodePair(5, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(330, ModelSpaceBlockRecordHandlePlaceholder));

                pairs.Add(new DxfCodePair(100, "AcDbDictionary"));
                pairs.Add(new DxfCodePair(280, (short)1));
                pairs.Add(new DxfCodePair(281, (short)1));

                // Each entry is a name in group 3 followed by a group 360 handle to the object
                // stored under it.
                pairs.Add(new DxfCodePair(3, "ACAD_GEOGRAPHICDATA"));
                pairs.Add(new DxfCodePair(360, _geoDataHandle));

                pairs.Add(new DxfCodePair(3, "ACAD_SORTENTS"));
                pairs.Add(new DxfCodePair(360, dict2x));

                pairs.Add(new DxfCodePair(0, "XRECORD"));
                // New handle
                pairs.Add(new DxfCodePair(5, IncreaseAndRetrieveHandle()));
                
                // This object and the two dictionaries below are owned by the dictionary at the
                // starting handle, the one this handler writes them with.
                pairs.Add(new DxfCodePair(102, "{ACAD_REACTORS"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(102, "}"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(100, "AcDbXrecord"));
                pairs.Add(new DxfCodePair(280, (short)1));
                pairs.Add(new DxfCodePair(300, "CIV3D"));
                pairs.Add(new DxfCodePair(300, "2025"));
                pairs.Add(new DxfCodePair(300, ""));

                // New handle
                pairs.Add(new DxfCodePair(0, "DICTIONARY"));
                pairs.Add(new DxfCodePair(5, IncreaseAndRetrieveHandle()));

                pairs.Add(new DxfCodePair(102, "{ACAD_REACTORS"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(102, "}"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));

                pairs.Add(new DxfCodePair(100, "AcDbDictionary"));
                pairs.Add(new DxfCodePair(281, (short)1));
                // This dictionary's single entry GEOMAPMODE points through group 350 to a fixed
                // handle, not one from the counter.
                pairs.Add(new DxfCodePair(3, "GEOMAPMODE"));
                pairs.Add(new DxfCodePair(350, "D61"));

                // New handle
                pairs.Add(new DxfCodePair(0, "DICTIONARY"));
                pairs.Add(new DxfCodePair(5, IncreaseAndRetrieveHandle()));
                pairs.Add(new DxfCodePair(102, "{ACAD_REACTORS"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(102, "}"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(100, "AcDbDictionary"));
                pairs.Add(new DxfCodePair(281, (short)1));

                pairs.Add(new DxfCodePair(0, "GEODATA"));
                pairs.Add(new DxfCodePair(5, _geoDataHandle));
                pairs.Add(new DxfCodePair(102, "{ACAD_REACTORS"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(102, "}"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(100, "AcDbGeoData"));
                pairs.Add(new DxfCodePair(90, 3));
                // The host block is the model space block record.
                pairs.Add(new DxfCodePair(330, ModelSpaceBlockRecordHandlePlaceholder));
                pairs.Add(new DxfCodePair(70, (short)2));
                // The design point goes in groups 10/20 and the reference point in 11/21. Both Z
                // values are written as 0, so any Z on the passed coordinates is dropped.
                pairs.Add(new DxfCodePair(10, _designPoint.X));
                pairs.Add(new DxfCodePair(20, _designPoint.Y));
                pairs.Add(new DxfCodePair(30, 0.0));
                pairs.Add(new DxfCodePair(11, _referencePoint.X));
                pairs.Add(new DxfCodePair(21, _referencePoint.Y));
                pairs.Add(new DxfCodePair(31, 0.0));
                pairs.Add(new DxfCodePair(40, 1.0));
                pairs.Add(new DxfCodePair(91, 6));
                pairs.Add(new DxfCodePair(41, 1.0));
                pairs.Add(new DxfCodePair(92, 6));
                pairs.Add(new DxfCodePair(210, 0.0));
                pairs.Add(new DxfCodePair(220, 0.0));
                pairs.Add(new DxfCodePair(230, 1.0));
                pairs.Add(new DxfCodePair(12, 0.0));
                pairs.Add(new DxfCodePair(22, 1.0));
                pairs.Add(new DxfCodePair(95, 3));
                pairs.Add(new DxfCodePair(141, 1.0));
                pairs.Add(new DxfCodePair(294, (short)0));
                pairs.Add(new DxfCodePair(142, 0.0));
                pairs.Add(new DxfCodePair(143, 0.0));
                // The WKT is written whole as one group 301 value, with no splitting of long text.
                pairs.Add(new DxfCodePair(301, _wkt));
                pairs.Add(new DxfCodePair(302, ""));
                pairs.Add(new DxfCodePair(305, ""));
                pairs.Add(new DxfCodePair(306, ""));
                pairs.Add(new DxfCodePair(307, ""));
                pairs.Add(new DxfCodePair(302, ""));
                pairs.Add(new DxfCodePair(93, 0));
                pairs.Add(new DxfCodePair(96, 0));

                pairs.Add(new DxfCodePair(0, "SORTENTSTABLE"));
                // Same handle as the ACAD_SORTENTS entry in the first dictionary, which owns it;
                // the block it sorts is the model space block record.
                pairs.Add(new DxfCodePair(5, dict2x));
                pairs.Add(new DxfCodePair(102, "{ACAD_REACTORS"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(102, "}"));
                pairs.Add(new DxfCodePair(330, RetrieveInitialHandle()));
                pairs.Add(new DxfCodePair(100, "AcDbSortentsTable"));
                pairs.Add(new DxfCodePair(330, ModelSpaceBlockRecordHandlePlaceholder));

            }


            /// <summary>
            /// Returns the starting handle without moving the counter. It is used for every owner
            /// and reactor reference.
            /// </summary>
            private string RetrieveInitialHandle()
            {
                return _initialHandle.GetHex();
            }

            /// <summary>
            /// Pre-increments, so with a start of 100000 the first call returns 186A1, and the
            /// start itself never comes from here.
            /// </summary>
            private string IncreaseAndRetrieveHandle()
            {
                return  (++_currentHandle).GetHex();
            }
        }
    }
}
