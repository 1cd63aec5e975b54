using System.Runtime.InteropServices;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// Типы Windows API.
    /// </summary>
    public static class ApiHelper
    {
        /// <summary>
        /// Время файла (FILETIME): число 100-наносекундных интервалов с 01.01.1601.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public int dwLowDateTime;
            public int dwHighDateTime;
        }
    }
}
