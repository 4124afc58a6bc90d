    /*
     * Turns a byte array into space-separated uppercase hex values with no zero padding, so bytes
     * 0x0A and 0xFF give "A FF".
     */
    using System;
    using System.Text;

    namespace Agent.Core.Misc
    {

        public class Converter
        {    
            public static string ByteArrayToString(byte[] data)
            {
                StringBuilder sb = new StringBuilder();
                foreach(byte b in data){
                    sb.AppendFormat("{0:X} ", b);
                }
                return sb.ToString().Trim(new char[]{' ', });
            }
        }
    }
