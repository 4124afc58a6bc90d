using System.IO;
using System.Linq;

namespace ProtocolHelper.Serial
{
    /// <summary>
    /// A serial port behind a Silicon Labs CP210x USB bridge, at 115200 baud.
    /// </summary>
    public class CP210XWrapper : SerialPortManager
    {
        public CP210XWrapper(string port)
            : base(new SerialPortParameters(115200) { Name = port.Trim() })
        {
        }

        /// <summary>
        /// The first serial port served by the cp210x driver, e.g. "/dev/ttyUSB0"; null if none.
        /// </summary>
        public static string GetCP210xComPorts()
        {
            const string ttyClass = "/sys/class/tty";
            if (!Directory.Exists(ttyClass))
                return null;

            return Directory.GetFileSystemEntries(ttyClass)
                            .Select(Path.GetFileName)
                            .Where(name => File.Exists(Path.Combine(ttyClass, name, "device", "uevent")) &&
                                           File.ReadAllText(Path.Combine(ttyClass, name, "device", "uevent")).Contains("DRIVER=cp210x"))
                            .Select(name => "/dev/" + name)
                            .FirstOrDefault();
        }
    }
}
