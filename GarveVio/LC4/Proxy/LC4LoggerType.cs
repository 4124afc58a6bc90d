/*
 * Lists the LC4 logger variants with explicit codes 0 through 9, which is what casts to and from
 * int produce.
 */
using ProtocolHelper;

namespace GarveVio.LC4.Proxy {
    public enum LC4LoggerType
    {
        LC4_VW4_TH4 = 0,
        LC4_VW16_TH16 = 1,
        LC4_VW1_TH1 = 2,
        LC4_TH8 = 3,
        LC4_VW32 = 4,
        LC4_TH32 = 5,
        LC4_VW8 = 6,
        LC4_VW8_TH8 = 7,
        LC4_VW16 = 8,
        LC4_TH16 = 9,
    }
}
