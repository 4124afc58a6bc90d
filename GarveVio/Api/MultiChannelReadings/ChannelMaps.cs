/*
 * Builds and caches, on first use, one list of raw-data locations per map index; each entry names
 * a sensor value and where it sits, by partial array index, position and channel size. Device
 * types reach a list through mapDeviceTypeToLocationTable, whose MapIndex value is used as a
 * position in the cached list. For that reason the build order in PopulateMasterList must follow
 * the MapIndex declaration order. Lookups by name, reading-to-thermistor pairing and the name
 * builders all go through that cache. Separate tables translate model strings, firmware node types
 * and device-type compatibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;

namespace GarveVio.Api.MultiChannelReadings
{
	public static class ChannelMaps
	{
		/// <summary>
		/// The MEMS, AVW and therm string builders run partialIndex from 1 to 250, since 251 is
		/// excluded; partial index 0 holds only the base entries.
		/// </summary>
		public const int MaxPartialDataArrays = 251;
		public const string BatterySensorName = "Battery";
		public const string SignalStrengthSensorName = "SignalStrength";
		public const string NodeTempSensorName = "NodeTemp";
		public const string AuxBatSensorName = "AuxBat";
		public const string ReadingSensorName = "Reading";
		public const string AxisNamePrefix = "Axis";
		public const string AxisA = "A";
		public const string AxisB = "B";
		public const string MultipleThermsName = "Therm";
		public const string ThermistorSensorName = "Thermistor";
		public const string MEMSThermSensorName = "MEMSTherm";
		/// <summary>
		/// Null until PopulateMasterList runs, then one list per MapIndex value in declaration
		/// order. The lists handed out are these shared instances, so a caller that changes one
		/// changes it for every later caller.
		/// </summary>
		private static List<List<RawDataLocation>> _masterList;
		private static readonly object MasterListLock = new object();

		/// <summary>
		/// Only seven device types have a display name here; the LC types are not keys, so an
		/// indexer lookup for them throws.
		/// </summary>
		public static readonly Dictionary<DeviceType, string> GeoNetDeviceTypeNames = new Dictionary<DeviceType, string>
		{
			{DeviceType.GeoNet, "Gateway"},
			{DeviceType.AVW, "VW Logger"},
			{DeviceType.MEMS, "Tilt Logger"},
			{DeviceType.ThermString, "Temp Logger"},
			{DeviceType.Node, "Single Channel (Legacy)"},
			{DeviceType.MUX, "Multiplexer 8CH (Legacy)"},
			{DeviceType.TiltTwoAxes, "Tilt Two Axes"}
		};


		/// <summary>
		/// Types not rewritten map to themselves: LC17 becomes GeoNet, LC18 to LC21 become AVW,
		/// LC29 becomes MEMS and LC30 becomes ThermString. In every row both sides share a MapIndex
		/// in mapDeviceTypeToLocationTable, so swapping a type for its mapped value keeps the same
		/// channel map.
		/// </summary>
		public static readonly Dictionary<DeviceType, DeviceType> MapNewToOldBackendTypes = new Dictionary<DeviceType, DeviceType>
		{
			{DeviceType.Node, DeviceType.Node},
			{DeviceType.MUX, DeviceType.MUX},
			{DeviceType.AVW, DeviceType.AVW},
			{DeviceType.ThermString, DeviceType.ThermString},
			{DeviceType.MEMS, DeviceType.MEMS},
			{DeviceType.GeoNet, DeviceType.GeoNet},
			{DeviceType.TiltTwoAxes, DeviceType.TiltTwoAxes},
			{DeviceType.LC14, DeviceType.LC14},
			{DeviceType.LC15, DeviceType.LC15},
			{DeviceType.LC16, DeviceType.LC16},
			{DeviceType.LC17, DeviceType.GeoNet},
			{DeviceType.LC18, DeviceType.AVW},
			{DeviceType.LC19, DeviceType.AVW},
			{DeviceType.LC20, DeviceType.AVW},
			{DeviceType.LC21, DeviceType.AVW},
			{DeviceType.LC29, DeviceType.MEMS},
			{DeviceType.LC30, DeviceType.ThermString}
		};

		/// <summary>
		/// Several device types share one map: LC17 and GeoNet use SUPER, and LC18 to LC21 use AVW.
		/// A device type missing from this table makes GetDeviceMap and UsesSameMapIndex throw
		/// KeyNotFoundException.
		/// </summary>
		private static readonly Dictionary<DeviceType, MapIndex> mapDeviceTypeToLocationTable = new Dictionary<DeviceType, MapIndex>
		{
			{ DeviceType.Node, MapIndex.NODE },
			{ DeviceType.MUX, MapIndex.MUX },
			{ DeviceType.AVW, MapIndex.AVW },
			{ DeviceType.ThermString, MapIndex.THERMSTRING },
			{ DeviceType.MEMS, MapIndex.MEMS },
			{ DeviceType.GeoNet, MapIndex.SUPER },
			{DeviceType.TiltTwoAxes, MapIndex.TILTTWOAXES }, 
			{DeviceType.LC4, MapIndex.LC4 },
			{DeviceType.LC5, MapIndex.LC4x4 },
			{DeviceType.LC6, MapIndex.LC4x8V },
			{DeviceType.LC7, MapIndex.LC4x8T },
			{DeviceType.LC8, MapIndex.LC4x16 },
			{DeviceType.LC9, MapIndex.LC4x32V },
			{DeviceType.LC10, MapIndex.LC4x32T },
			{DeviceType.LC11, MapIndex.LC4x8 },
			{DeviceType.LC12, MapIndex.LC4x16V },
			{DeviceType.LC13, MapIndex.LC4x16T },
			{DeviceType.LC14, MapIndex.LC2x1 },
			{DeviceType.LC15, MapIndex.LC2x4 },
			{DeviceType.LC16, MapIndex.LC2x16 },
			{DeviceType.LC17, MapIndex.SUPER },
			{DeviceType.LC18, MapIndex.AVW },
			{DeviceType.LC19, MapIndex.AVW },
			{DeviceType.LC20, MapIndex.AVW},
			{DeviceType.LC21, MapIndex.AVW},
			{DeviceType.LC29, MapIndex.MEMS },
			{DeviceType.LC30, MapIndex.THERMSTRING }
		};

		/// <summary>
		/// Each value's integer is a position in _masterList, so a new value must be added at the
		/// same place in both this enum and PopulateMasterList.
		/// </summary>
		private enum MapIndex
		{
			BASE,
			NODE,
			SUPER,
			MUX,
			MEMS,
			AVW,
			THERMSTRING,
			TILTTWOAXES,
			LC4,
			LC4x4,
			LC4x8V,
			LC4x8T,
			LC4x16,
			LC4x32V,
			LC4x32T,
			LC4x8,
			LC4x16V,
			LC4x16T,
			LC2x1,
			LC2x4,
			LC2x16
		};

		/// <summary>
		/// Enum.Parse is case-sensitive and also accepts numeric strings. On an unknown name or
		/// null, the message is logged and the same exception is rethrown with its stack trace
		/// kept.
		/// </summary>
		public static DeviceType DeviceTypeFromString(string deviceTypeName)
		{
			try
			{
				return (DeviceType) Enum.Parse(typeof (DeviceType), deviceTypeName);
			}
			catch (Exception e)
			{
				ApplicationLog.UseGlobalLogger(MessageLevel.Error, "ChannelMaps", e.Message);
				throw;
			}
		}

		/// <summary>
		/// Compares map indexes, not device types: "LC18" and "AVW" give true, while "LC4" and
		/// "LC14" give false even though both maps are built by OneLCType(1, 1).
		/// </summary>
		public static bool UsesSameMapIndex(string device1Name, string device2Name)
		{
			return mapDeviceTypeToLocationTable[DeviceTypeFromString(device1Name)] == mapDeviceTypeToLocationTable[DeviceTypeFromString(device2Name)];
		}

		public static RawDataLocation GetDataLocation(string deviceType, string name)
		{
			return GetDataLocation(DeviceTypeFromString(deviceType), name);
		}

		/// <summary>
		/// Returns the first entry whose name matches exactly and case-sensitively, or null when
		/// the device's map has no such name.
		/// </summary>
		public static RawDataLocation GetDataLocation(DeviceType deviceType, string name)
		{
			PopulateMasterList();
			return GetDeviceMap(deviceType).Find(x => x.Name == name);
		}

		/// <summary>
		/// Checks run in this order and the first substring hit wins, so "ADR" is tested before the
		/// device codes. A model containing both "ADR" and "TLT" yields null, "08C" anywhere yields
		/// AVW, and a model with none of the codes yields null.
		/// </summary>
		public static DeviceType? MapModelNumberToDeviceType(string model)
		{
			if (model.Contains("01C"))
			{
				return DeviceType.AVW;
			}
			if (model.Contains("04C"))
			{
				return DeviceType.AVW;
			}
			if (model.Contains("08C"))
			{
				return DeviceType.AVW;
			}
			if (model.Contains("ADR"))
			{
				return null;
			}

			// device models
			if (model.Contains("TLT") || model.Contains("DHP"))
			{
				return DeviceType.MEMS;
			}
			if (model.Contains("SUP") || model.Contains("LTM") || model.Contains("03G"))
			{
				return DeviceType.GeoNet;
			}

			return null;
		}

		public static DeviceType? MapFirmwareNodeTypeToDeviceType(ConfigInfo.FirmwareNodeType nodeType)
		{
			// The table is rebuilt on every call; node types without an entry give null rather
			// than an exception.
			Dictionary<ConfigInfo.FirmwareNodeType, DeviceType> mapFirmwareNodeTypeToDeviceType = new Dictionary<ConfigInfo.FirmwareNodeType, DeviceType>
			{
				{ ConfigInfo.FirmwareNodeType.Single, DeviceType.Node },
				{ ConfigInfo.FirmwareNodeType.Mux, DeviceType.MUX },
				{ ConfigInfo.FirmwareNodeType.Sixteen, DeviceType.MUX },
				{ ConfigInfo.FirmwareNodeType.MEMS, DeviceType.AVW },
				{ ConfigInfo.FirmwareNodeType.MEMSX, DeviceType.MEMS },
				{ ConfigInfo.FirmwareNodeType.Supervisor, DeviceType.GeoNet }
			};

			if (!mapFirmwareNodeTypeToDeviceType.ContainsKey(nodeType))
			{
				return null;
			}
			return mapFirmwareNodeTypeToDeviceType[nodeType];
		}

		public static List<RawDataLocation> GetDeviceMap(DeviceType deviceType)
		{
			PopulateMasterList();
			int mapId = (int)mapDeviceTypeToLocationTable[deviceType];
			// Returns the cached list itself, not a copy.
			return _masterList[mapId];
		}

		public static List<RawDataLocation> BaseDataLocations
		{
			get
			{
				PopulateMasterList();
				// Position 0, holding the battery, signal strength, node temperature and aux
				// battery entries at partial index 0.
				return _masterList[(int)MapIndex.BASE];
			}
		}

		public static RawDataLocation GetThermForReading(string deviceType, RawDataLocation location)
		{
			// Unlike the other string overloads, this parses with Enum.Parse directly, so a bad
			// name throws without being logged.
			return GetThermForReading((DeviceType) Enum.Parse(typeof (DeviceType), deviceType), location);
		}

		/// <summary>
		/// Pairs a reading location with the thermistor location on the same device by rewriting
		/// the reading's name and looking that name up in the device's map.
		/// </summary>
		public static RawDataLocation GetThermForReading(DeviceType deviceType, RawDataLocation location)
		{
			string name = location.Name;
			// A substring test, so "Thermistor" and "MEMSTherm_3" are also returned unchanged.
			if (name.Contains(MultipleThermsName))
			{
				// The reading name is "Therm_<x>" so already has a thermistore name; return it.
				return location;
			}
			// Patterns are anchored, so only whole names match: "Reading" becomes "Thermistor",
			// "Reading_3" becomes "Therm_3", and "AxisA_7" or "AxisB_7" both become "MEMSTherm_7".
			List<Tuple<string, string>> regexReplacements = new List<Tuple<string, string>>
			{
				new Tuple<string, string>("^Reading$", ThermistorSensorName),  // "Reading" => "Thermistor"
				new Tuple<string, string>(@"^Reading_(\d+)$", "Therm_$1"),
				new Tuple<string, string>(@"^AxisA_(\d+)$", "MEMSTherm_$1"),
				new Tuple<string, string>(@"^AxisB_(\d+)$", "MEMSTherm_$1"),
			};
			foreach (Tuple<string, string> tuple in regexReplacements)
			{
				Regex regex = new Regex(tuple.Item1);
				if (regex.Match(name).Success)
				{
					string thermName = Regex.Replace(name, tuple.Item1, tuple.Item2);
					// The rewritten name is looked up, not built, so null comes back when the map
					// lacks that thermistor, as for "Reading_5" on a map made by OneLCType(8, 0).
					return GetDataLocation(deviceType, thermName);
				}
			}
			// Names matching no pattern, such as "Battery", give null.
			return null;
		}

		public static string GetMEMSReadingName(string axis, int index)
		{
			// Only "A" or "B" are allowed; axis "A" with index 3 gives "AxisA_3".
			if (axis != AxisA && axis != AxisB)
			{
				throw new ApplicationException("GetMEMSReadingName: invalid value for axis: '" + axis + "'");
			}
			return string.Format("{0}{1}_{2}", AxisNamePrefix, axis, index);
		}

		public static string GetMEMSThermistorName(int index)
		{
			// Index 2 gives "MEMSTherm_2".
			return string.Format("{0}_{1}", MEMSThermSensorName, index);
		}

		/// <summary>
		/// The null check and the build run under one lock, so the list is built once and is
		/// never seen while partly filled.
		/// </summary>
		private static void PopulateMasterList()
		{
			lock (MasterListLock)
			{
			if (_masterList != null)
			{
				return;
			}

			// Lists are added in MapIndex order, and each Add's position is the index GetDeviceMap
			// reads. Reordering or skipping one shifts every later device type onto the wrong map.
			_masterList = new List<List<RawDataLocation>>();

			// MapIndex.BASE
			_masterList.Add(BaseList());

			// MapIndex.NODE
			_masterList.Add(new List<RawDataLocation>
			{
				new RawDataLocation(ChannelMaps.BatterySensorName,	 	0, 1, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.SignalStrengthSensorName, 0, 2, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.NodeTempSensorName,		0, 3, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.AuxBatSensorName, 		0, 7, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.ReadingSensorName, 	0, 4, ChannelSize.Full, true),
				new RawDataLocation(ChannelMaps.ThermistorSensorName,	0, 6, ChannelSize.Half, false)
			});

			// MapIndex.SUPER
			_masterList.Add(BaseList());

			// MapIndex.MUX
			_masterList.Add(new List<RawDataLocation>
			{
				new RawDataLocation(ChannelMaps.BatterySensorName,		0, 1, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.SignalStrengthSensorName, 	0, 2, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.NodeTempSensorName,		0, 3, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.AuxBatSensorName, 	 	0, 7, ChannelSize.Half, false),

				new RawDataLocation("Reading_1",	1, 0, ChannelSize.Full, true),
				new RawDataLocation("Reading_2",	1, 2, ChannelSize.Full, true),
				new RawDataLocation("Reading_3",	1, 4, ChannelSize.Full, true),
				new RawDataLocation("Reading_4",	2, 0, ChannelSize.Full, true),
				new RawDataLocation("Reading_5",	2, 2, ChannelSize.Full, true),
				new RawDataLocation("Reading_6",	2, 4, ChannelSize.Full, true),
				new RawDataLocation("Reading_7",	3, 0, ChannelSize.Full, true),
				new RawDataLocation("Reading_8",	3, 2, ChannelSize.Full, true),

				new RawDataLocation("Therm_1",	1, 6, ChannelSize.Half, false),
				new RawDataLocation("Therm_2",	1, 7, ChannelSize.Half, false),
				new RawDataLocation("Therm_3",	1, 8, ChannelSize.Half, false),
				new RawDataLocation("Therm_4",	2, 6, ChannelSize.Half, false),
				new RawDataLocation("Therm_5",	2, 7, ChannelSize.Half, false),
				new RawDataLocation("Therm_6",	2, 8, ChannelSize.Half, false),
				new RawDataLocation("Therm_7",	3, 6, ChannelSize.Half, false),
				new RawDataLocation("Therm_8",	3, 7, ChannelSize.Half, false)
			});

			// MapIndex.MEMS
			List<RawDataLocation> memsList = BaseList();
			// Each of the 250 passes adds two A/B reading pairs at positions 0, 2, 4 and 6 and two
			// thermistors at 8 and 9. Pass 1 yields AxisA_1, AxisB_1, AxisA_2, AxisB_2,
			// MEMSTherm_1 and MEMSTherm_2. The last pass ends at AxisA_500 and MEMSTherm_500,
			// giving 1504 entries with the base four.
			int memsReadingNameIndex = 1;
			int memsThermNameIndex = 1;
			for (uint partialIndex = 1; partialIndex < MaxPartialDataArrays; partialIndex++)
			{
				memsList.Add(new RawDataLocation(GetMEMSReadingName(AxisA, memsReadingNameIndex), partialIndex, 0, ChannelSize.Full, true));
				memsList.Add(new RawDataLocation(GetMEMSReadingName(AxisB, memsReadingNameIndex), partialIndex, 2, ChannelSize.Full, true));
				memsReadingNameIndex++;
				memsList.Add(new RawDataLocation(GetMEMSReadingName(AxisA, memsReadingNameIndex), partialIndex, 4, ChannelSize.Full, true));
				memsList.Add(new RawDataLocation(GetMEMSReadingName(AxisB, memsReadingNameIndex), partialIndex, 6, ChannelSize.Full, true));
				memsReadingNameIndex++;
				memsList.Add(new RawDataLocation(GetMEMSThermistorName(memsThermNameIndex), partialIndex, 8, ChannelSize.Half, false));
				memsThermNameIndex++;
				memsList.Add(new RawDataLocation(GetMEMSThermistorName(memsThermNameIndex), partialIndex, 9, ChannelSize.Half, false));
				memsThermNameIndex++;
			}
			// After sorting, all AxisA_ entries sit together ordered by partial index, ahead of
			// the AxisB_ entries, rather than interleaved as they were built.
			_masterList.Add(SortByNameThenPartialIndex(memsList));

			// MapIndex.AVW
			List<RawDataLocation> avwList = BaseList();
			// Each pass uses three consecutive reading numbers at positions 0, 2 and 4 and three
			// therm numbers at 6, 7 and 8. Partial index 2 holds Reading_4 to Reading_6 and
			// Therm_4 to Therm_6, and the last pass ends at Reading_750 and Therm_750.
			int readingNameIndex = 1;
			int thermNameIndex = 1;
			for (uint partialIndex = 1; partialIndex < MaxPartialDataArrays; partialIndex++)
			{
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", ReadingSensorName, readingNameIndex++), partialIndex, 0, ChannelSize.Full, true));
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", ReadingSensorName, readingNameIndex++), partialIndex, 2, ChannelSize.Full, true));
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", ReadingSensorName, readingNameIndex++), partialIndex, 4, ChannelSize.Full, true));
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", MultipleThermsName, thermNameIndex++), partialIndex, 6, ChannelSize.Half, false));
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", MultipleThermsName, thermNameIndex++), partialIndex, 7, ChannelSize.Half, false));
				avwList.Add(new RawDataLocation(string.Format("{0}_{1}", MultipleThermsName, thermNameIndex++), partialIndex, 8, ChannelSize.Half, false));
			}
			_masterList.Add(SortByNameThenPartialIndex(avwList));

			// MapIndex.THERMSTRING
			_masterList.Add(ThermStringMap());

			// MapIndex.TILTTWOAXES
			_masterList.Add(TiltTwoAxisMap());

			// MapIndex.LC4
			_masterList.Add(OneLCType(1, 1));

			// MapIndex.LC4x4 
			_masterList.Add(OneLCType(4, 4));

			// MapIndex.LC4x8V
			_masterList.Add(OneLCType(8, 0));

			// MapIndex.LC4x8T
			_masterList.Add(OneLCType(0, 8));

			// MapIndex.LC4x16
			_masterList.Add(OneLCType(16, 16));

			// MapIndex.LC4x32V
			_masterList.Add(OneLCType(32, 0));

			// MapIndex.LC4x32T
			_masterList.Add(OneLCType(0, 32));

			// MapIndex.LC4x8
			_masterList.Add(OneLCType(8, 8));

			// MapIndex.LC4x16V
			_masterList.Add(OneLCType(16, 0));

			// MapIndex.LC4x16T
			_masterList.Add(OneLCType(0, 16));

			// MapIndex.LC2x1
			_masterList.Add(OneLCType(1, 1));

			// MapIndex.LC2x4
			_masterList.Add(OneLCType(4, 4));

			// MapIndex.LC2x16
			_masterList.Add(OneLCType(16, 16));
			}
		}

		private static List<RawDataLocation> SortByNameThenPartialIndex(List<RawDataLocation> list)
		{
			// Stripping digits and hyphens leaves only the name family, so "Reading_12" and
			// "Reading_3" both sort as "Reading_". Their relative order is then decided by
			// PartialIndex and, since OrderBy and ThenBy are stable, by the order they were added.
			return list.OrderBy(x => Regex.Replace(x.Name, @"[\d-]", string.Empty)).ThenBy(y => y.PartialIndex).ToList();
		}

		private static List<RawDataLocation> ThermStringMap()
		{
			// Therm numbers run on across partial indexes while the position restarts at 0.
			// Partial index 1 holds Therm_1 to Therm_10 at positions 0 to 9, partial index 2 holds
			// Therm_11 to Therm_20, and so on up to Therm_2500.
			int nameIndex = 1;
			List<RawDataLocation> result = BaseList();

			for (uint partialIndex = 1; partialIndex < MaxPartialDataArrays; partialIndex++)
			{
				for (uint tNum = 0; tNum < 10; tNum++)
				{
					result.Add(new RawDataLocation(string.Format("{0}_{1}", MultipleThermsName, nameIndex++), partialIndex, tNum, ChannelSize.Half, false));
				}
			}

			return SortByNameThenPartialIndex(result);
		}

		/// <summary>
		/// Holds one axis pair and one MEMS thermistor, all at partial index 1, at the same
		/// positions as the first MEMS pass (0, 2 and 8). GetThermForReading therefore maps AxisA_1
		/// to MEMSTherm_1 here too.
		/// </summary>
		private static List<RawDataLocation> TiltTwoAxisMap()
		{
			List<RawDataLocation> result = BaseList();
			result.Add(new RawDataLocation("AxisA_1", 1, 0, ChannelSize.Full, true));
			result.Add(new RawDataLocation("AxisB_1", 1, 2, ChannelSize.Full, true));
			result.Add(new RawDataLocation("MEMSTherm_1", 1, 8, ChannelSize.Half, false));

			return SortByNameThenPartialIndex(result);
		}

		/// <summary>
		/// These entries use the two-argument constructor and have no SignalStrength entry. A count
		/// of 1 gives the plain name "Reading" or "Thermistor", a larger count numbers from 1, and
		/// 0 adds nothing. OneLCType(8, 0) yields Battery, NodeTemp, AuxBat and Reading_1 to
		/// Reading_8, with second arguments 0 to 7.
		/// </summary>
		private static List<RawDataLocation> OneLCType(int numReadings, int numThermistors)
		{
			List<RawDataLocation> result = new List<RawDataLocation>
			{
				new RawDataLocation(ChannelMaps.BatterySensorName, 0),
				new RawDataLocation(ChannelMaps.NodeTempSensorName, 0),
				new RawDataLocation(ChannelMaps.AuxBatSensorName, 0)
			};

			for (uint i = 0; i < numReadings; i++)
			{
				string readingName = numReadings > 1
					? string.Format("{0}_{1}", ChannelMaps.ReadingSensorName, i + 1)
					: ChannelMaps.ReadingSensorName;
				result.Add(new RawDataLocation(readingName, i));
			}
			for (uint i = 0; i < numThermistors; i++)
			{
				string thermName = numThermistors > 1
					? string.Format("Therm_{0}", i + 1)
					: ChannelMaps.ThermistorSensorName;
				result.Add(new RawDataLocation(thermName, i));
			}

			return result;
		}

		private static List<RawDataLocation> BaseList()
		{
			// Each call returns a new list, so maps built from it can be extended and sorted
			// without affecting one another.
			return new List<RawDataLocation>
			{
				new RawDataLocation(ChannelMaps.BatterySensorName,	 	0, 1, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.SignalStrengthSensorName, 0, 2, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.NodeTempSensorName,		0, 3, ChannelSize.Half, false),
				new RawDataLocation(ChannelMaps.AuxBatSensorName, 		0, 7, ChannelSize.Half, false)
			};
		}

		/// <summary>
		/// Compares the integer values of both enum members against the table, which is rebuilt on
		/// every call. FirstOrDefault returns false for any pair the table lacks: (0, 2) gives
		/// true, (2, 0) gives false, and the absent pair (6, 6) gives false.
		/// </summary>
		public static bool CompatibilityCheck(DeviceType fromType, DeviceType toType)
		{
			int fromInt = (int)fromType;
			int toInt = (int)toType;
			IEnumerable<CompatibilityMatrixEntry> results = new List<CompatibilityMatrixEntry>
			{
			    new CompatibilityMatrixEntry(0,0,true),
			    new CompatibilityMatrixEntry(0,0,true),
			    new CompatibilityMatrixEntry(0,1,true),
			    new CompatibilityMatrixEntry(0,2,true),
			    new CompatibilityMatrixEntry(0,3,true),
			    new CompatibilityMatrixEntry(0,4,true),
			    new CompatibilityMatrixEntry(0,5,false),
			    new CompatibilityMatrixEntry(0,16,true),

			    new CompatibilityMatrixEntry(1,0,true),
			    new CompatibilityMatrixEntry(1,1,true),
			    new CompatibilityMatrixEntry(1,2,true),
			    new CompatibilityMatrixEntry(1,3,true),
			    new CompatibilityMatrixEntry(1,4,true),
			    new CompatibilityMatrixEntry(1,5,false),
			    new CompatibilityMatrixEntry(1,16,true),

			    new CompatibilityMatrixEntry(2, 0, false),
			    new CompatibilityMatrixEntry(2, 1, false),
			    new CompatibilityMatrixEntry(2, 2, true),
			    new CompatibilityMatrixEntry(2, 3, true),
			    new CompatibilityMatrixEntry(2, 4, true),
			    new CompatibilityMatrixEntry(2, 5, false),
			    new CompatibilityMatrixEntry(2,16,true),

			    new CompatibilityMatrixEntry(3, 0, false),
			    new CompatibilityMatrixEntry(3, 1, false),
			    new CompatibilityMatrixEntry(3, 2, true),
			    new CompatibilityMatrixEntry(3, 3, true),
			    new CompatibilityMatrixEntry(3, 4, true),
			    new CompatibilityMatrixEntry(3, 5, false),
			    new CompatibilityMatrixEntry(3, 16, true),

			    new CompatibilityMatrixEntry(4, 0, false),
			    new CompatibilityMatrixEntry(4, 1, false),
			    new CompatibilityMatrixEntry(4, 2, true),
			    new CompatibilityMatrixEntry(4, 3, true),
			    new CompatibilityMatrixEntry(4, 4, true),
			    new CompatibilityMatrixEntry(4, 5, false),
			    new CompatibilityMatrixEntry(4, 16, true),

			    new CompatibilityMatrixEntry(5, 0, false),
			    new CompatibilityMatrixEntry(5, 1, false),
			    new CompatibilityMatrixEntry(5, 2, false),
			    new CompatibilityMatrixEntry(5, 3, false),
			    new CompatibilityMatrixEntry(5, 4, false),
			    new CompatibilityMatrixEntry(5, 5, true),
			    new CompatibilityMatrixEntry(5, 16, false),

			    new CompatibilityMatrixEntry(16, 0, false),
			    new CompatibilityMatrixEntry(16, 1, false),
			    new CompatibilityMatrixEntry(16, 2, true),
			    new CompatibilityMatrixEntry(16, 3, true),
			    new CompatibilityMatrixEntry(16, 4, true),
			    new CompatibilityMatrixEntry(16, 5, false),
			    new CompatibilityMatrixEntry(16, 16, true),
			}.Where(test => test.changeFrom == fromInt && test.changeTo == toInt);
			return results.Select(test => test.DataIsCompatible).FirstOrDefault();
		}
	}

	/// <summary>
	/// One row of the compatibility table: the from and to integers and whether data carries across
	/// between them.
	/// </summary>
	public class CompatibilityMatrixEntry
	{
		public int changeFrom;
		public int changeTo;
		public bool DataIsCompatible;

		public CompatibilityMatrixEntry(int from, int to, bool result)
		{
			changeFrom = from;
			changeTo = to;
			DataIsCompatible = result;
		}
	}
}
