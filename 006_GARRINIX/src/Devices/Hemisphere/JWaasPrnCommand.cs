/*
 * Builds and parses the "$JWAASPRN" command. Parsing a reply collects PRN fields into
 * CurrentPrnCodes and infers an SBAS mode by matching each PRN against SbasCluster.SbasClusters.
 * Setting Mode goes the other way and rewrites the outgoing command from that mode's PRN list.
 * Parsing writes _mode directly, so reading a reply never rebuilds the command text.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARRINIX.Devices.Hemisphere
{
	public class JWaasPrnCommand : HemisphereAsciiCommand
	{
        public const string ID = "JWAASPRN";
		private static readonly string BaseCommand = "$JWAASPRN\r\n";

		public JWaasPrnCommand()
			: base(ID, BaseCommand)
		{
			Timeout = TimeSpan.FromSeconds(2);
		}


		public List<string> CurrentPrnCodes { get; set; } = new List<string>();

		private SBAS _mode;

		public SBAS Mode
		{
			get => _mode;
			set
			{
				_mode = value;
				UpdateCommandMode();
			}
		}

		protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
		{
			// A field that does not parse, such as "AUTO", leaves the number at 0 and is looked up
			// as PRN 0.
			int.TryParse(fieldData, out int fieldDataNumber);

			var associatedClusters = SbasCluster.SbasClusters.Where(cluster => cluster.PrnCodes.Contains(fieldDataNumber)).ToArray();
			// The mode is only taken from a PRN that belongs to exactly one cluster. A PRN shared
			// by several clusters, or found in none, leaves the mode unchanged.
			int matches = associatedClusters.Length;

			if (!fieldData.Contains("AUTO"))
			{
				if (!CurrentPrnCodes.Contains(fieldData))
				{
					CurrentPrnCodes.Add(fieldData);
				}
			}

			if (fieldData.Equals("AUTO"))
			{
				_mode = SBAS.Auto;
			}
			else if (matches == 1)
			{
				_mode = associatedClusters.First().SbasCode;
			}

			// A "0" field means None only when every recorded code is "0". An earlier real PRN
			// therefore keeps its inferred mode.
			if (fieldData.Equals("0"))
			{
				if (CurrentPrnCodes.All(s => s == "0"))
				{
					_mode = SBAS.None;
				}
			}

			return true;
		}

		private void UpdateCommandMode()
		{
			StringBuilder commandBuilder = new StringBuilder();

			commandBuilder.Append($"${ID}");

			switch (_mode)
			{
				case SBAS.Auto:
					commandBuilder.Append(",AUTO");
					break;
				case SBAS.WAAS:
				case SBAS.EGNOS:
				case SBAS.MSAS:
				case SBAS.GAGAN:
				case SBAS.SDCM:
				case SBAS.SouthPAN:
					// First throws if no cluster carries this code. For a cluster with PRNs 131
					// and 133, the command becomes "$JWAASPRN,131,133\r\n".
					var prnCodes = SbasCluster.SbasClusters.First(cluster => cluster.SbasCode == _mode).PrnCodes;
					foreach (int prn in prnCodes)
					{
						commandBuilder.Append($",{prn}");
					}
					break;
				case SBAS.None:
					commandBuilder.Append(",0");
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			commandBuilder.Append("\r\n");


			// Once a mode is set, the receiver's reply is expected to be exactly "$>\r\n".
			FixedResponse = "$>\r\n";
			UpdateCommand(commandBuilder.ToString());
		}
	}
}
