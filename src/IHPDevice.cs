/*
 * Declares the contract for device objects. It covers identity and address properties, GET, POST,
 * PUT and DELETE requests that return DeviceResponse, USB and event operations, and a
 * connection-change event that carries a device GUID and a ServiceCommunicator connection state.
 */
using System;
using HPServiceCommunicator;
using System.Collections;


namespace CyvoNex
{
    /// <summary>
    /// None is 0, and the following members take 1 through 6 in order.
    /// </summary>
    [Flags]
    public enum ConnectionType
    {
        None = 0,
        Unknown,
        USB,
        DOT4,
        NETWORK,
        WSD,
        FILE
    }

	public delegate void DeviceConnectionChange (string guid, ServiceCommunicator.ConnectionState connectionState);
	
	public interface IHPDevice
	{	
		event DeviceConnectionChange DeviceConnectionChangeEvent;
		bool DeviceDiscovery();
		#region Properties

		string[] AddressList
		{
			get;
			set;
		}

		string MAC
		{
			get;
		}

		/// <summary>
		/// Write-only: callers can set a value but cannot read it back through this member.
		/// </summary>
		string SetAddress
		{
			set;
		}

		string EmulationFolderLocation
		{
			get;
			set;
		}

		string Address
		{
			get;
		}
		
		string DriverName
		{
			get;
		}

		string HostName
		{
			get;
		}

		string PortName
		{
			get;
		}

		string PrinterName
		{
			get;
		}

		string[] IPv6Addresses
		{
			get;
			set;
		}

		string DeviceGUID
		{
			get;
		}

		ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct
		{
			get;
		}

		string[] DeviceAddressList
		{
			get;
		}

		bool IsDeviceConnected
		{
			get;
		}

		bool IsRegisteredForEvents
		{
			get;
		}

		bool CanReceiveKickEvents
		{
			get;
			set;
		}

		#endregion
		
		#region Public Methods

		DeviceResponse GetRequest(DeviceRequest Request);

		/// <summary>
		/// Takes and returns untyped ArrayLists; the types of their elements are left to
		/// implementations.
		/// </summary>
		ArrayList MultipleGetRequest (ArrayList Requests);

		DeviceResponse PostRequest(DeviceRequest Request);

		DeviceResponse PutRequest(DeviceRequest Request);

		DeviceResponse DeleteRequest(DeviceRequest Request);

		bool USBPing();

		bool RegisterEventListener();

		bool ProcessEvents();
		
		bool UnregisterEventListener();

        bool MACSet();

		#endregion Public Methods
	}
}
