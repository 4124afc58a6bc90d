/*
 * Reads a node's common data over the wireless network transport. GetBlock sends one query and
 * fills a fresh CommonData through the matching response object, while BatteryVoltage reads just
 * one register.
 */
using GarveVio.Proxy.Messages;
using GarveVio.Proxy.Transport;
using ProtocolHelper.Serial;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// These methods use a wnSpecific protocol and are inconsistent with newer nodes
    /// </summary>
    public class CommonTable
    {
        public CommonTable(WirelessNetworkTransport transport, ushort modbusAddress)
        {

        }

        public static CommonData GetBlock(WirelessNetworkTransport transport, ushort modbusAddress)
        {
            var query = new CommonDataQuery((byte)modbusAddress);
            var response = new CommonDataResponse(new CommonData());
            // Three retries with a 2000 ms timeout; the response fills the CommonData it was built
            // around, and that object is returned.
            transport.SendAndReceive(query, response, 3, 2000);
            return response.Data;
        }

        public static ushort BatteryVoltage(WirelessNetworkTransport transport, int modbusAddress)
        {
            // Three retries, but with a 200 ms timeout, much shorter than the block read above.
            return (ushort)transport.ReadSingleRegister((byte)modbusAddress, (ushort)CurrentDataTable.BatteryVoltage, 3, 200);
        }
    }
}
