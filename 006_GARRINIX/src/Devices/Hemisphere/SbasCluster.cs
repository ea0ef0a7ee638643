/*
 * Maps each SBAS system to its list of PRN numbers and answers whether a PRN belongs to any of
 * them. The named static properties build a fresh cluster on every access, while SbasClusters
 * builds the full set once and keeps it in a static field that IsSbas searches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
		public class SbasCluster
		{
				/// <summary>
				/// Lazily filled by SbasClusters on first use and then reused, so later calls to
				/// IsSbas search the same list.
				/// </summary>
				static List<SbasCluster> _sbasClusters;

				readonly List<int> _prnList;

				public SbasCluster (SBAS sbasCode, params int[] prnCodes)
				{
						SbasCode = sbasCode;
						_prnList = new List<int> (prnCodes);
				}

				/// <summary>
				/// Each access returns a new instance, so a change to its list would not reach the
				/// cached set in SbasClusters.
				/// </summary>
				public static SbasCluster Egnos => new SbasCluster (SBAS.EGNOS, 136, 123, 126);

				public static SbasCluster Gagan => new SbasCluster (SBAS.GAGAN, 127, 128, 132);

				public static SbasCluster Msas => new SbasCluster (SBAS.MSAS, 129, 137, 139);

				public ReadOnlyCollection<int> PrnCodes => new ReadOnlyCollection<int> (_prnList);

				public static ICollection<SbasCluster> SbasClusters => _sbasClusters ?? (_sbasClusters = GetSbasClusters ());

				public SBAS SbasCode { get; }

				public static SbasCluster Sdcm => new SbasCluster (SBAS.SDCM, 125, 140, 141);

				public static SbasCluster Span => new SbasCluster (SBAS.SouthPAN, 122);

				public static SbasCluster Waas => new SbasCluster (SBAS.WAAS, 131, 135, 133);

				public static bool IsSbas (int prnNumber) =>
						SbasClusters.Any (x => x.PrnCodes.Any (y => y == prnNumber));

				public static bool IsSbas (string prnNumber)
				{
						// If parsing fails, number stays 0, so both checks below test 0 and 87,
						// which are in no list, and the result is false.
						int.TryParse (prnNumber, out var number);

						// Tests the parsed value and the value plus 87: "36" is checked as 36 and
						// as 123, and 123 is in the EGNOS list, so the result is true.
						return IsSbas (number) || IsSbas (number + 87);
				}

				static List<SbasCluster> GetSbasClusters ()
				{
						var clusters =
								new List<SbasCluster> {
										Egnos,
										Gagan,
										Msas,
										Sdcm,
										Span,
										Waas
								};

						return clusters;
				}
		}
}
