/*
 * A single start address, 0x7600 (30208 decimal), for an extra register table.
 */
namespace GarveVio.Proxy.Transport
{
	public enum ExtraTableInfo : ushort
	{
		StartRegister = 0x7600,
	}
}
