/*
 * Register map from 3640. Spare and RadioTypeAndControl share the first address, and the members
 * that follow take consecutive addresses.
 */
namespace GarveVio.Proxy.Transport
{
	public enum NetInfoRegister : ushort
	{
		FirstRegister = 3640,
		Spare = FirstRegister + 0x00,
		RadioTypeAndControl = FirstRegister + 0x00,
		PanID,
		PanCoId01,
		PanCoId23,
		PanCoId45,
		PanCoId67,
		NodeId01,
		NodeId23,
		NodeId45,
		NodeId67,
		NodeCount,
		Debug,
		RxCount,
		TxCount,
		ApiStatus,
		/// <summary>
		/// Sixteen AT slots of three registers each, a name then LSW and MSW. AT0Name is 3655, and
		/// slot n's name is 3655 + 3n, so AT15MSW is 3702, just before CurrentDataTable's 3703.
		/// </summary>
		AT0Name,
		AT0LSW,
		AT0MSW,
		AT1Name,
		AT1LSW,
		AT1MSW,
		AT2Name,
		AT2LSW,
		AT2MSW,
		AT3Name,
		AT3LSW,
		AT3MSW,
		AT4Name,
		AT4LSW,
		AT4MSW,
		AT5Name,
		AT5LSW,
		AT5MSW,
		AT6Name,
		AT6LSW,
		AT6MSW,
		AT7Name,
		AT7LSW,
		AT7MSW,
		AT8Name,
		AT8LSW,
		AT8MSW,
		AT9Name,
		AT9LSW,
		AT9MSW,
		AT10Name,
		AT10LSW,
		AT10MSW,
		AT11Name,
		AT11LSW,
		AT11MSW,
		AT12Name,
		AT12LSW,
		AT12MSW,
		AT13Name,
		AT13LSW,
		AT13MSW,
		AT14Name,
		AT14LSW,
		AT14MSW,
		AT15Name,
		AT15LSW,
		AT15MSW
	}
}
