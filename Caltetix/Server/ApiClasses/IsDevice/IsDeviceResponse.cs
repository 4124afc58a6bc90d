/*
 * Reply to isDevice, whose result comes back as a single string.
 */
namespace Caltetix.Server.ApiClasses.IsDevice
{
    public class IsDeviceResponse : APIMessageBase
    {
        public string result { get; set; }
    }
}
