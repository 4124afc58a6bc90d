/*
 * Adapts a Gen3 logger on a serial port to the supervisor proxy interface by delegating to API
 * objects that all wrap one JooniProxy. The constructor opens the port, builds those APIs, reads
 * the logger's serial number and rejects the port if it differs from the expected one. Data reads
 * go through GetAllData, which fetches observations and converts each into a PartialRawData with a
 * fixed-size payload. Error-coded records are kept in a list shared by GetPartialRawDatas,
 * ErrorCount and ClearErrors; many other members throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Logging;
using GarveVio.Proxy.StorageClasses;
using Jooni.Api;
using Jooni.Api.Data;
using Jooni.Api.FileTransfer;
using Jooni.Api.Settings;
using Jooni.Api.Settings.SpecificSettings.Sync;
using Jooni.FileStructures;
using Jooni.Protocol;
using ProtocolHelper.Serial;

namespace GarveVio.Proxy
{
	/// <summary>
	/// Implements the supervisory interface for a Gen3 node
	/// </summary>
	public class GeoNetGen3Proxy : IGeoNetSupervisorProxy
	{
		#region Private Members
		private readonly JooniProxy _proxy;
		private IPortManager _portManager;

		private TimeApi _timeApi;
		private DataApi _dataApi;
		private InfoApi _infoApi;
		private SettingsApi _settingsApi;
		private ModuleConnectionApi _connectionApi;
		private FileTransferApi _fileTransferApi;
		
		private List<PartialRawData> _errors = new List<PartialRawData>();
		#endregion

		#region Constructor

		public GeoNetGen3Proxy(string port, string serialNumber)
		{
			ApplicationLog.QuickLog($"instantiated new gen3 proxy");

			// Strips the "(8910)" text before the name reaches CP210XWrapper, e.g. "COM5(8910)"
			// becomes "COM5".
			port = port.Replace("(8910)","");
			_portManager = new CP210XWrapper(port);

			_proxy = new JooniProxy(_portManager, 2);

			_settingsApi = new SettingsApi(_proxy);
			_timeApi = new TimeApi(_proxy);
			_infoApi = new InfoApi(_proxy);
			_dataApi = new DataApi(_proxy);
			_connectionApi = new ModuleConnectionApi(_proxy);
			_fileTransferApi = new FileTransferApi(_proxy);

			// A failed read is only logged and leaves SerialNumber at 0, so a caller passing an
			// expected serial number then hits the mismatch exception below unless it passed "0".
			try
			{
				SerialNumber = uint.Parse(_dataApi.GetLoggerInfo().SerialNumber);
			}
			catch (Exception)
			{
				ApplicationLog.UseGlobalLogger(MessageLevel.Error, this.GetType().FullName, $"Failed to connect on {port}, please check that the port exists and is not in use.");
			}

			// A null serialNumber skips the check; a non-numeric one makes uint.Parse throw
			// FormatException.
			if ((serialNumber != null) && (this.SerialNumber != uint.Parse(serialNumber)))
			{
				throw new ApplicationException("wrong serial number on this port");
			}
		}
		#endregion

		public bool AirplaneMode { get; set; }

		public uint SerialNumber { get; private set; }

		public string Version => _dataApi.GetLoggerInfo().LoggerFirmwareVersion;

		public uint ScanIntervalMinutes
		{
			get => (uint)_settingsApi.GetStandardSetting<int>(new ReadIntervalSetting());
			set => _settingsApi.SetStandardSetting(new ReadIntervalSetting(), value);
		}

		public uint ArrayNumber()
		{
			throw new NotImplementedException();
		}

		public uint FirstArrayNumberAvailable()
		{
			throw new NotImplementedException("Array number is not used for this proxy type");
		}

		/// <summary>
		/// Gets the current time from the node
		/// </summary>
		public DateTime GetNodeTimeUtc()
		{
			// Builds a fresh TimeApi on the same proxy instead of using _timeApi.
			return new TimeApi(_proxy).GetDeviceTime();
		}

		/// <summary>
		/// Sets the time on the node to the current UTC time
		/// </summary>
		public void SetNetworkTime(string timezoneId)
		{
			// timezoneId is not used; the device clock is set to UTC.
			new TimeApi(_proxy).SetDeviceTime(DateTime.UtcNow);
		}

		public bool ResetMemory()
		{
			return _dataApi.EraseAllData();
		}

		public List<PartialRawData> GetPartialRawDatas(uint arrayCount, uint startArrayNumber)
		{
			// arrayCount becomes the observation count passed to ReadAllObs; startArrayNumber
			// plays no part.
			var rawData = GetAllData((int)arrayCount);

			// Records with Code 0xE000 or above count as errors and are appended to _errors, which
			// grows across calls until ClearErrors empties it.
			foreach (var prd in rawData.Where(prd => prd.Code >= 0xE000))
			{
				_errors.Add(prd);
			}

			// Except drops every record held in _errors, including those stored by earlier calls.
			return rawData.Except(_errors).ToList();
		}


		public List<PartialRawData> GetPartialRawDatas(uint arrayCount, DateTime startTime)
		{
			throw new NotImplementedException();
		}


		public ushort ErrorCount => (ushort)_errors.Count;

		public List<INodeError> GetErrors()
		{
			return new List<INodeError>();
		}

		public bool ClearErrors()
		{
			_errors.Clear();
			return true;
		}

		public bool Connect()
		{
			//Nothing to do here
			return false;
		}

		public bool Disconnect()
		{
			// After this, every API object built in the constructor refers to a disposed proxy.
			_proxy.Dispose();
			return true;
		}
		
		public uint ArrayCountByNumber(uint startArray)
		{
			// Returns how many observations one ReadAllObs(1, false) call yields; startArray does
			// not affect it.
			return (uint)_proxy.ReadAllObs(1, false).Count;
		}

		public uint ArrayCountByDate(DateTime startDate)
		{
			throw new NotImplementedException();
		}

		public uint GetArrayForDate(DateTime startDate)
		{
			throw new NotImplementedException();
		}

		public bool SetReadPointer(uint arrayNumber)
		{
			throw new NotImplementedException();
		}

		public short NumberOfDevices { get; }

		public OperationalMode Mode { get; set; }

		/// <summary>
		/// Duty cycle for all transmissions in Low power, should always be low
		/// </summary>
		public NetworkDutyCycle RadioDutyCycleNormal { get; set; }

		/// <summary>
		/// Duty cycle for all transmissions in high power mode, deploy and supervisor modes
		/// </summary>
		public NetworkDutyCycle RadioDutyCycleDeploy { get; set; }

		public ushort GetChannelNumber()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The current deploy period, does not support 4 bytes
		/// </summary>
		public ushort DeployPeriodMinutes { get; set; }
		

		public List<NodeStatus> GetNodeList { get; }

		public List<NodeStatus> GetNetworkStatus()
		{
			throw new NotImplementedException();
		}

		public List<NodeStatus> GetNetworkStatus(Action<double> func)
		{
			throw new NotImplementedException();
		}

		public List<NodeInfo> GetAllNodeInfos()
		{
			var data = GetAllData(100);
			var retList = new List<NodeInfo>();

			foreach (var rd in data)
			{
				// Only base-array records become NodeInfo, and only the first one per serial
				// number is kept; later records with the same serial are skipped by the
				// FirstOrDefault check.
				if ((rd.Code == GeoNetFullDataReading.BaseArrayCode) && retList.FirstOrDefault(o => o.SerialNumber == rd.SerialNumber) == null)
				{
					var ni = new NodeInfo();
					ni.UnPackWithPartialData(rd);
					retList.Add(ni);
				}

			}

			return retList;
		}

		/// <summary>
		/// Stores Various Node Settings, Each parameter in a NetworkSettings structure is nullable, if null it will not be applied.
		/// Settings Structure: ScanRate
		/// </summary>
		public NetworkSettings Settings
		{
			get => new NetworkSettings{
				ScanRate = ScanIntervalMinutes
			};
			set
			{
				// A null ScanRate leaves the interval unchanged; otherwise it is written to the
				// device through ScanIntervalMinutes.
				if (value.ScanRate != null)
				{
					ScanIntervalMinutes = (uint)value.ScanRate;
				}
			}
		}

		#region Helper Methods

		private List<PartialRawData> ConvertObservationsToPartialData(List<Observation> observations)
		{
			var prdList = new List<PartialRawData>();

			foreach (var obs in observations)
			{
				var prd = new PartialRawData();
				// If the first field is not an ObservationHeader, this cast throws
				// InvalidCastException.
				var header = (ObservationHeader) obs.FieldList[0]; //Assume the first element is a header
				prd.Code = (ushort) header.GetIndex();
				uint sn;
				// An unparsable serial leaves sn at 0 instead of throwing.
				uint.TryParse(header.GetSerialNumber(), out sn);
				prd.SerialNumber = sn;
				// GetUTCTime is read as seconds since the Unix epoch, e.g. 60 gives one minute
				// past midnight on the epoch day.
				var st = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				prd.SampleTime = st.AddSeconds(header.GetUTCTime());

				var bytes = obs.GetRawData();

				// The payload is forced to the length of the default RawData array: Array.Resize
				// truncates longer data and zero-pads shorter data.
				if (bytes.Length > prd.RawData.Length)
				{
					Array.Resize(ref bytes, prd.RawData.Length);
				}
				else if (bytes.Length < prd.RawData.Length)
				{
					Array.Resize(ref bytes, prd.RawData.Length);
				}

				prd.RawData = bytes;
				prdList.Add(prd);
			}

			return prdList;
		}


		/// <summary>
		/// Requests count observations with ReadAllObs' second argument false and converts them;
		/// GetPartialRawDatas and GetAllNodeInfos both read through here.
		/// </summary>
		public List<PartialRawData> GetAllData(int count)
		{
			return ConvertObservationsToPartialData(_proxy.ReadAllObs(count, false));

		}
		#endregion
	}
}
