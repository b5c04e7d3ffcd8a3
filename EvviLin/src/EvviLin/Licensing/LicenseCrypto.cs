using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace EvviLin.Licensing
{
    /// <summary>
    /// Protege o estado da licença com a proteção de dados do Windows (DPAPI) do usuário atual: o
    /// texto gravado só pode ser lido por este usuário nesta máquina, e qualquer alteração faz a
    /// leitura falhar.
    /// </summary>
    internal static class LicenseCrypto
    {
        public static string Protect(LicenseStatus status)
        {
            string json = JsonConvert.SerializeObject(status ?? new LicenseStatus());
            byte[] protegido = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json),
                null,
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(protegido);
        }

        public static bool TryUnprotect(string protectedText, out LicenseStatus status, out string error)
        {
            status = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(protectedText))
            {
                error = "Arquivo de licença vazio.";
                return false;
            }

            try
            {
                byte[] dados = ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedText.Trim()),
                    null,
                    DataProtectionScope.CurrentUser);

                status = JsonConvert.DeserializeObject<LicenseStatus>(Encoding.UTF8.GetString(dados));

                if (status == null)
                {
                    error = "Conteúdo da licença ilegível.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                status = null;
                error = "Não foi possível ler a licença protegida: " + ex.Message;
                return false;
            }
        }
    }
}
