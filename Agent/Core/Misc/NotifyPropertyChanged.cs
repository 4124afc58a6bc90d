/*
 * Raises PropertyChanged on a passed-in handler, using the calling member's name when no name is
 * given, and does nothing when no handler is attached.
 */
using System.ComponentModel; // for PropertyChangedEventHandler
using System.Runtime.CompilerServices; // for CallerMemberName

namespace Agent.Core.Misc
{
    public static class NotifyPropertyChanged
    {
        public static void Notify(PropertyChangedEventHandler PropertyChanged, object sender,
           [CallerMemberName] string name = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(sender, new PropertyChangedEventArgs(name));
        }
    }
}
