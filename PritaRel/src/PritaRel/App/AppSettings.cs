/*
 * Holds default configuration as nested classes whose field initializers supply every starting
 * value. Application builds one Board, Readout, Debug and DataProcessing section when it is
 * created. DataProcessing in turn builds its own PlotColors.
 */
using PritaRel.Tools;

#pragma warning disable 1591

namespace PritaRel.App
{
	public static class AppSettings
	{
		public class Application
		{
			/// <summary>
			/// Each section is created together with its Application, so no section field starts
			/// out null.
			/// </summary>
			public Board		  Board     = new Board();
			public Readout		  Readout = new Readout();
			public Debug          Debug = new Debug();
			public DataProcessing DataProcessing = new DataProcessing();
		}

		public class Board
		{
			// Acquisition
			public  ushort   TimeOverflowPeriod = 4000;

			// Serialization
			public  bool     AbsoluteChannelIndex = true;
			public  string	 CsvSeparator = ";";

			// Hold delay-output association
			public  bool HoldDelayAssociation = false;
			/// <summary>
			/// The defaults rise by 5 per output, from 5 for HoldDelay0 to 35 for HoldDelay6.
			/// </summary>
			public  int  HoldDelay0 =  5;
			public  int  HoldDelay1 = 10;
			public  int  HoldDelay2 = 15;
			public  int  HoldDelay3 = 20;
			public  int  HoldDelay4 = 25;
			public  int  HoldDelay5 = 30;
			public  int  HoldDelay6 = 35;
		}

		public class Readout
		{
			public  bool ResetFifo         = true;
			public  bool ResetCounters     = true;
			public  bool ResetSigStartReadout = true;
		}

		public class Debug
		{
			public  bool TabVisible = true;
			public  bool SerialPortTest = false;
		}

		public class PlotColors
		{
			public AmplHistoPlot.Color[] Colors;
			public PlotColors()
			{
				// The array is fixed at four entries, indices 0 to 3, each built from three
				// numbers.
				Colors = new AmplHistoPlot.Color[4];
				Colors[0] = new AmplHistoPlot.Color(200,20,20);
				Colors[1] = new AmplHistoPlot.Color(80,80,200);
				Colors[2] = new AmplHistoPlot.Color(0,200,0);
				Colors[3] = new AmplHistoPlot.Color(200,0,200);
			}
		}

		public class DataProcessing
		{
			public  ulong         NbMaxWordConv = 0;
			/// <summary>
			/// Every DataProcessing instance gets its own PlotColors, so no two instances share one
			/// colour array.
			/// </summary>
			public  PlotColors    PlotColors = new PlotColors();
		}
	}
}
#pragma warning restore 1591
