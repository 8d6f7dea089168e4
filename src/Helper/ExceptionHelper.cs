/*
 * Builds one diagnostic string from an exception and every inner exception below it, outermost
 * first.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TaldaZo.Helper
{
    public static class ExceptionHelper
    {
        public static string ExceptionToString(this Exception ex)
        {
            //Trace ex chi chi tiet hon

            string strErr = string.Empty;
            var tempException = ex;
            do
            {
                // For each exception in the chain, it writes the HRESULT in hex, the Win32 message
                // for that code, and the message of the exception the runtime maps that code to.
                // Then it adds the exception's full ToString, including its stack trace.
                int hr = Marshal.GetHRForException(tempException);
                string err = $"\r\n" +
                          $"HResult:0x{hr.ToString("x")}\r\n" +
                          $"Win32Exception:{new Win32Exception(hr).Message}\r\n" +
                          $"GetExceptionForHR:{Marshal.GetExceptionForHR(hr).Message}\r\n" +
                          $"{tempException.ToString()}";
                strErr += err;
                tempException = tempException.InnerException;
            } while (tempException != null);

            return strErr;
        }
    }
}
