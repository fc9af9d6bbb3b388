using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZenveTra
{
    /// <summary>
    /// The texts shown for the USB programmer: 16 and 17 are its own, the other ids are Msg's.
    /// </summary>
    public class CMessages
    {
        public static string Get(int id)
        {
            switch (id)
            {
                case 16:
                    return "USB Programmer is Connected";
                case 17:
                    return "Can not Find USB Programmer";
                default:
                    return Msg.GetStr((MsgId)id);
            }
        }

        public static string GetLastWin32ErrorToString()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
