/*
 * A holder for project, company and responsible-engineer text fields, plus a base64 logo.
 * TemAlgumDado reports whether any text field other than the logo has non-blank content.
 */
namespace EvviLin.Commands
{
    /// <summary>
    /// Dados cadastrais digitados na janela do memorial; servem só para apresentação (capa e seção 1).
    /// </summary>
    internal sealed class DadosEmpreendimento
    {
        public string Projeto { get; set; }

        public string Cliente { get; set; }

        public string Local { get; set; }

        public string Endereco { get; set; }

        public string TensaoAtendimento { get; set; }

        public string SistemaDistribuicao { get; set; }

        public string EsquemaAterramento { get; set; }

        public string Revisao { get; set; }

        public string Empresa { get; set; }

        public string DocumentoEmpresa { get; set; }

        public string ContatoEmpresa { get; set; }

        public string EmailSiteEmpresa { get; set; }

        public string ResponsavelTecnico { get; set; }

        public string TituloProfissional { get; set; }

        public string Crea { get; set; }

        public string Art { get; set; }

        public string Observacoes { get; set; }

        /// <summary>
        /// Imagem PNG do logotipo em base64 (somente para a capa).
        /// </summary>
        public string LogoBase64 { get; set; }

        /// <summary>
        /// Null, empty and whitespace-only fields count as empty; LogoBase64 is not in the list, so
        /// a logo alone returns false.
        /// </summary>
        public bool TemAlgumDado()
        {
            // Only the properties listed here are checked, so a new text property must be added to
            // this array to count.
            string[] campos =
            {
                Projeto, Cliente, Local, Endereco, TensaoAtendimento, SistemaDistribuicao, EsquemaAterramento, Revisao,
                Empresa, DocumentoEmpresa, ContatoEmpresa, EmailSiteEmpresa, ResponsavelTecnico, TituloProfissional,
                Crea, Art, Observacoes
            };

            foreach (string campo in campos)
            {
                if (!string.IsNullOrWhiteSpace(campo))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
