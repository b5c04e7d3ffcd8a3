using System;

namespace EvviLin.Updates
{
    /// <summary>
    /// Resolve o canal de atualização.
    /// A variável BELRAVEL_UPDATE_CHANNEL é opcional e mantém o padrão em stable.
    /// </summary>
    internal static class UpdateChannelResolver
    {
        private const string DefaultChannel = "stable";
        private const string EnvironmentVariableName = "BELRAVEL_UPDATE_CHANNEL";

        /// <summary>
        /// Returns only "stable" or "test"; any other value of the variable, or the variable being
        /// unset, falls back to stable.
        /// </summary>
        public static string Current
        {
            get
            {
                try
                {
                    string value = Environment.GetEnvironmentVariable(EnvironmentVariableName);
                    // Only "test", compared ignoring case, selects the test channel; a variant
                    // such as "Test " with spaces still resolves to stable.
                    if (string.Equals(value, "test", StringComparison.OrdinalIgnoreCase))
                    {
                        return "test";
                    }
                }
                catch
                {
                    // Ambiente sem perfil de usuário segue no canal estável.
                }

                return DefaultChannel;
            }
        }

        public static bool IsTestChannel
        {
            get { return string.Equals(Current, "test", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
