/*
 * FirstRegister, 3709, directly follows CurrentDataTable's last register, 3708.
 */
namespace GarveVio.Proxy.Transport
{
	public enum ExtRegister : ulong
	{
		FirstRegister = 3709,
		FirstNodeInfo = FirstRegister + 0,

		FirstErrorArray = 13824,
		FirstDataArray = 0x040000,
		/// <summary>
		/// This is 0x0107FFFF + 0x040000 = 0x010BFFFF.
		/// </summary>
		LastDataArray = 0x0107FFFF + FirstDataArray,
	}
}
