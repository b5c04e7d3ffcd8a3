using System;
using System.Reflection;

namespace EvviLin.Updates
{
    /// <summary>
    /// Fonte única de leitura da versão instalada do BELRAVEL Electric Tools.
    /// </summary>
    internal static class BelravelVersion
    {
        /// <summary>
        /// An all-zero version is returned when the assembly version cannot be read, so callers
        /// always get a non-null value.
        /// </summary>
        private static readonly Version FallbackVersion = new Version(0, 0, 0, 0);

        public static Version Current
        {
            get
            {
                try
                {
                    return Assembly.GetExecutingAssembly().GetName().Version ?? FallbackVersion;
                }
                catch
                {
                    return FallbackVersion;
                }
            }
        }

        public static string CurrentText
        {
            get
            {
                Version v = Current;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public static string AssemblyReportedVersion
        {
            get { return Current.ToString(); }
        }
    }
}
