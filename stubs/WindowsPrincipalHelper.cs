// Stand-in for the Windows-only machine SID: Windows gives this machine account's SID, Mono has none.
// It returns a stable SID-shaped string computed from this machine's name.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils.Helpers
{
    public static class WindowsPrincipalHelper
    {
        public static string MachineSid
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                    return string.Format("S-1-5-21-{0}-{1}-{2}", BitConverter.ToUInt32(hash, 0),
                        BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8));
                }
            }
        }
    }
}
