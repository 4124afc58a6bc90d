using System.Linq;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.LC4.Proxy.DataFieldTypes {
    public partial class FloatArrayDataField {
        /// <summary>
        /// Fills _orders with the BitConverter byte indexes of each float in wire order.
        /// </summary>
        private void SetByteOrder(Int32ByteOrder order) {
            _orders = order.GetByteOrders().ToList();
        }
    }
}
