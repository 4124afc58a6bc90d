/*
 * Provides a serial Modbus RTU transport built on an IPortManager that is supplied at construction
 * and disposed along with this object. Each exchange packs a query to bytes and hands it to the
 * port manager. A FinishedRead instance holds the expected response length and serves as the
 * criteria callback that reports when a reply is complete. SendAndReceive unpacks the returned
 * bytes into a caller-supplied response and throws if the response fails its own validity check.
 * The two write helpers return true only for a non-empty reply whose CRC checks out.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Exceptions;
using ProtocolHelper.Serial;

namespace Modbus
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")] //class isn't using unmanaged resources, only disposable swth object so we're OK
	[Obsolete("Inherit from ModbusRTUTransportBase or ModbusTCPTransportBase instead", false)]
	public abstract class ModbusTransportBase : IDisposable
	{
		protected IPortManager PortManager = null;

		protected abstract SerialPortParameters DefaultParameters(string portName);
		protected abstract int DefaultBaudRate { get; }

		#region Implementation of IDisposable

		/// <summary>
		/// Disposes of the driver.
		/// </summary>
		public void Dispose()
		{
			// Disposes the port manager that was passed to the constructor.
			PortManager.Dispose();
		}

		#endregion

		#region Constructors
		protected ModbusTransportBase(IPortManager portManager)
		{
			Initialize(portManager);
		}
		#endregion //end constructors

		#region Initialization
		private void Initialize(IPortManager portManager)
		{
			PortManager = portManager;
		}
		#endregion //end initialization

		#region Public Methods

		/// <summary>
		/// tries and timeOutmS are passed unchanged to the port manager, and the expected length
		/// comes from the query.
		/// </summary>
		public virtual void SendAndReceive(ModbusRtuMessageQueryBase query, ModbusRtuMessageResponseBase response, int tries, int timeOutmS)
		{
			if (query == null || response == null)
			{
				throw new ArgumentException("value cannot be null");
			}

			var expectedResponseLength = query.GetResponseLength();
			var finishedRead = new FinishedRead(query.DropAddress, expectedResponseLength);
			response.UnPack(
				this.PortManager.SendAndReceive(
					query.AsBytes(),
					finishedRead.FinishedReadCriteria,
					tries,
					timeOutmS
				)
			);

			// The response's own validity check decides success, and its LastError is passed to
			// the exception.
			if (!response.IsValid())
			{
				throw new InvalidDeviceResponseException(response.LastError);
			}
		}

		/// <summary>
		/// Only the reply's length and CRC are checked; its function code and echoed values are not
		/// compared with the request.
		/// </summary>
		public virtual bool WriteSingleRegister(byte networkAddress, ushort parameterAddress, ushort registerValue)
		{
			var query = new PresetSingleRegisterQuery(networkAddress, parameterAddress, registerValue);
			var expectedResponseLength = query.ExpectedResponseLength();
			var finishedRead = new FinishedRead(query.DropAddress, expectedResponseLength);

			// This calls the port manager overload without tries or timeout arguments.
			var result = this.PortManager.SendAndReceive(
				query.AsBytes(),
				finishedRead.FinishedReadCriteria
				);

			if (result.Length != 0 && ModbusCRC.VerifyChecksum(result)) //accept a response that didn't demand a retransmission
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Defaults to three tries and 500 ms, and all data bytes go into a single block-write
		/// query.
		/// </summary>
		public bool WriteBlock(byte networkAddress, ushort parameterAddress, byte[] data, int tries = 3, int timeOutMs = 500)
		{
			var query = new ModbusRtuWriteBlockQuery(networkAddress, parameterAddress, data);
			var expectedResponseLength = query.GetResponseLength();

			var finishedRead = new FinishedRead(query.DropAddress, expectedResponseLength);

			var result = this.PortManager.SendAndReceive(
				query.AsBytes(),
				finishedRead.FinishedReadCriteria,
				tries, timeOutMs
				);

			if (result.Length != 0 && ModbusCRC.VerifyChecksum(result)) //accept a response that didn't demand a retransmission
			{
				return true;
			}
			return false;
		}

		#endregion

		#region Public Properties

		public string SerialPortName
		{
			get { return PortManager.PortName; }
		}

		#region Private Classes
		private class FinishedRead
		{
			private readonly byte networkAddress;
			private readonly int _expectedResponseLength;

			/// <summary>
			/// Captures the expected length so that FinishedReadCriteria can be handed over as a
			/// delegate.
			/// </summary>
			public FinishedRead(byte address, int responseLength)
			{
				this.networkAddress = address;
				this._expectedResponseLength = responseLength;
			}

			public bool FinishedReadCriteria(ref byte[] response)
			{
				// A null reply or one shorter than 4 bytes is never complete. Byte 1 is the
				// function code, and a set high bit marks an exception reply, which is complete at
				// 5 bytes.
				if (response == null)
					return false;
				//minimum response length is 4 bytes
				if (response.Length < 4)
					return false;
				//this is an exception response (error)
				if ((response[1] & 0x80) > 0 &&
					response.Length >= 5)
				{
					return true; //error responses are always 5 bytes
				}
				// ReSharper disable once SwitchStatementMissingSomeCases
				switch (response[1])
				{
					// Reads complete once the length taken from the query is reached, and shorter
					// replies fall through to false.
					case 0x03: //read
					case 0x04: //read
						if (response.Length < this._expectedResponseLength)
						{
							break;
						}
						return true;
					// Single writes and block writes both complete at 8 bytes; any function code
					// not listed here completes only as an exception reply.
					case 0x06: //preset & other 8 byte responses
					case 0x10: //write block responses
						if (response.Length >= 8)
						{
							return true;
						}
						break;
				}
				return false;
			}
		}

		#endregion

		#endregion

	}
}
