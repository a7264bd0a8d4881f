/*
 * Default application settings as plain public fields, grouped into Board, Readout, Debug and
 * DataProcessing sections that Application composes. Each section builds its defaults in field
 * initializers or a parameterless constructor, so a new Application already holds every default
 * value.
 */
using System.Xml.Serialization;
using static PritaRel.Tools.AmplHistoPlot;

namespace BabyMindFrontEnd.App
{
	/// <summary>
	/// Application settings : https://stackoverflow.com/questions/453161/best-method-to-store-user-settings
	/// </summary>
	static class AppSettings
	{
		/// <summary>
		/// The inner class that holds application settings
		/// </summary>
		public class Application
		{
			public Board Board = new Board();
			public Readout Readout = new Readout();
			public Debug Debug = new Debug();
			public DataProcessing DataProcessing = new DataProcessing();
		}


		public class Board
		{
			public bool AbsoluteChannelIndex = true;
			public string CsvSeparator = ";";
			public ushort TimeOverflowPeriod = 4000;
			public bool HoldDelayAssociation = false;
			public int HoldDelay0 = 5;
			public int HoldDelay1 = 10;
			public int HoldDelay2 = 15;
			public int HoldDelay3 = 20;
			public int HoldDelay4 = 25;
			public int HoldDelay5 = 30;
			public int HoldDelay6 = 35;
		}

		public class Readout
		{
			public bool ResetFifo = true;
			public bool ResetCounters = true;
			public bool ResetSigStartReadout = true;
		}

		public class Debug
		{
			public bool TabVisible = true;
			public bool SerialPortTest = false;
		}

		public class PlotColors
		{
			/// <summary>
			/// Plot colours, indexed from 0; the constructor fills four entries.
			/// </summary>
			public Color[] Colors;

			public PlotColors()
			{
				// Four colours, each built from three integer components; reading an index above 3
				// throws.
				Colors = new Color[4];
				Colors[0] = new Color(200, 20, 20);
				Colors[1] = new Color(80, 80, 200);
				Colors[2] = new Color(0, 200, 0);
				Colors[3] = new Color(200, 0, 200);
			}
		}


		public class DataProcessing
		{
			public ulong NbMaxWordConv = 0;
			public PlotColors PlotColors = new PlotColors();
		}
	}

}
