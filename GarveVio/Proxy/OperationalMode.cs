/*
 * Deploy and Normal modes, the ToDeploy and ToNormal states, Unknown and WiredToUsb.
 */
namespace GarveVio.Proxy
{
    public enum OperationalMode
    {
        Deploy,
        Normal,
        ToDeploy,
        ToNormal,
        Unknown,
        WiredToUsb
    }
}
