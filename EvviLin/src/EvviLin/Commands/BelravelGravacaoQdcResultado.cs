/*
 * Holds two helpers for circuit sizing. BelravelFcaCircuitoLeituraService reads a grouping count
 * and a grouping correction factor stored as tab-separated text in Revit extensible storage on a
 * circuit element. It copies them into a CircuitoDimensionamentoItem and gives up silently at any
 * missing or invalid step. BelravelGravacaoQdcResultado is a set of counters that callers fill in
 * for circuits and quadros, and CriarResumo turns them into a Portuguese multi-line report.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace EvviLin.Commands
{
    internal static class BelravelFcaCircuitoLeituraService
    {
        /// <summary>
        /// The stored text must hold at least three tab-separated fields: the Meta tag, an integer
        /// count and a factor, e.g. the tag, then 3, then 0.7. Any fields after the third are
        /// ignored.
        /// </summary>
        private const string FieldName = "DadosFca";
        private const string Meta = "BELRAVEL_FCA_V1";

        private static readonly Guid SchemaGuid = new Guid("7C2AA52E-46D5-49ED-B5C0-4BB18C1D31A6");

        public static void Aplicar(Document doc, CircuitoDimensionamentoItem item)
        {
            // An item without a valid circuit id has no element to read from, so it is left
            // unchanged.
            if (doc == null || item == null || item.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId)
                return;

            try
            {
                // Schema.Lookup returns null when no schema with this id is loaded, and then
                // nothing is read.
                Schema schema = Schema.Lookup(SchemaGuid);
                Field field = schema?.GetField(FieldName);
                if (schema == null || field == null)
                    return;

                Element element = doc.GetElement(item.CircuitoId);
                // A missing element yields a default Entity, which is not valid, so the next check
                // returns.
                Entity entity = element != null ? element.GetEntity(schema) : new Entity();
                if (!entity.IsValid())
                    return;

                string payload = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(payload))
                    return;

                string[] partes = payload.Split('\t');
                // Fewer than three fields or a different tag means the text is not in this format.
                // The tag comparison ignores case.
                if (partes.Length < 3 || !string.Equals(partes[0], Meta, StringComparison.OrdinalIgnoreCase))
                    return;

                // The parse results are not checked here. A failed parse leaves 0, which the test
                // below rejects along with non-positive values.
                int.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int qtd);
                double.TryParse(partes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double fca);

                // Both values are checked before any property of the item is set.
                if (qtd <= 0 || fca <= 0.0001)
                    return;

                item.QuantidadeCircuitosAgrupados = Math.Max(1, qtd);
                item.FatorCorrecaoAgrupamento = fca;
                // FcaDeterminado is set true only here, after both stored values passed the
                // checks.
                item.FcaDeterminado = true;
            }
            catch
            {
                // Leitura de auxílio: não deve impedir o dimensionamento.
            }
        }
    }

    /// <summary>
    /// Plain counters with no logic beyond CriarResumo. Callers increment them, and the last three
    /// tally parameters not found, read-only parameters and errors.
    /// </summary>
    internal sealed class BelravelGravacaoQdcResultado
    {
        public int CircuitosProcessados { get; set; }
        public int CircuitosComAlgumaGravacao { get; set; }
        public int QuadrosProcessados { get; set; }
        public int QuadrosComAlgumaGravacao { get; set; }

        public int FcaGravados { get; set; }
        public int FctGravados { get; set; }
        public int CorrentesProjetoGravadas { get; set; }
        public int DisjuntoresGravados { get; set; }
        public int TiposInstalacaoGravados { get; set; }
        public int SecoesPreDimensionadasGravadas { get; set; }
        public int SecoesGravadas { get; set; }
        public int ComprimentosAproximadosGravados { get; set; }
        public int ComprimentosConsideradosGravados { get; set; }
        public int QuedasTensaoGravadas { get; set; }
        public int CorrentesIdrGravadas { get; set; }
        public int SensibilidadesIdrGravadas { get; set; }
        public int DadosIdrLimpos { get; set; }

        public int PotenciasJusanteGravadas { get; set; }
        public int FatoresDemandaGravados { get; set; }
        public int PotenciasDemandadasGravadas { get; set; }
        public int CorrentesInstaladasAlimentadorGravadas { get; set; }
        public int CorrentesProjetoAlimentadorGravadas { get; set; }
        public int RegrasDemandaGravadas { get; set; }
        public int DisjuntoresGeraisGravados { get; set; }
        public int SecoesAlimentadorGravadas { get; set; }

        public int ParametrosNaoEncontrados { get; set; }
        public int ParametrosSomenteLeitura { get; set; }
        public int Erros { get; set; }

        /// <summary>
        /// Builds one line per counter in a fixed order, with numbers formatted in the current
        /// culture. The quadro lines appear only when QuadrosProcessados is above zero, and the
        /// cleared-IDR line only when DadosIdrLimpos is above zero. The problem block appears when
        /// any of its three counters is above zero, and then shows all three, zeros included.
        /// </summary>
        public string CriarResumo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CircuitosProcessados.ToString(CultureInfo.CurrentCulture) + " circuito(s) processado(s).");
            sb.AppendLine(CircuitosComAlgumaGravacao.ToString(CultureInfo.CurrentCulture) + " circuito(s) atualizado(s).");

            if (QuadrosProcessados > 0)
            {
                sb.AppendLine(QuadrosProcessados.ToString(CultureInfo.CurrentCulture) + " quadro(s) processado(s).");
                sb.AppendLine(QuadrosComAlgumaGravacao.ToString(CultureInfo.CurrentCulture) + " quadro(s) atualizado(s).");
            }

            // Blank lines separate the sections of the report.
            sb.AppendLine();
            sb.AppendLine("DADOS DOS CIRCUITOS");
            sb.AppendLine("FCA: " + FcaGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("FCT: " + FctGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Ib corrigida: " + CorrentesProjetoGravadas.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Disjuntor adotado: " + DisjuntoresGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Tipo de instalação: " + TiposInstalacaoGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Seção pré-dimensionada: " + SecoesPreDimensionadasGravadas.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Seção adotada: " + SecoesGravadas.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("L aproximado: " + ComprimentosAproximadosGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("L considerado: " + ComprimentosConsideradosGravados.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("Queda de tensão: " + QuedasTensaoGravadas.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("IDR corrente: " + CorrentesIdrGravadas.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine("IDR sensibilidade: " + SensibilidadesIdrGravadas.ToString(CultureInfo.CurrentCulture));
            if (DadosIdrLimpos > 0)
                sb.AppendLine("Campos IDR limpos: " + DadosIdrLimpos.ToString(CultureInfo.CurrentCulture));

            if (QuadrosProcessados > 0)
            {
                sb.AppendLine();
                sb.AppendLine("DADOS DOS QUADROS");
                sb.AppendLine("Potência a jusante: " + PotenciasJusanteGravadas.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Fator de demanda: " + FatoresDemandaGravados.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Potência demandada: " + PotenciasDemandadasGravadas.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Corrente instalada: " + CorrentesInstaladasAlimentadorGravadas.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Corrente de projeto: " + CorrentesProjetoAlimentadorGravadas.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Regra de demanda: " + RegrasDemandaGravadas.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Disjuntor geral: " + DisjuntoresGeraisGravados.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Seção do alimentador: " + SecoesAlimentadorGravadas.ToString(CultureInfo.CurrentCulture));
            }

            if (ParametrosNaoEncontrados > 0 || ParametrosSomenteLeitura > 0 || Erros > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Não encontrados: " + ParametrosNaoEncontrados.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Somente leitura: " + ParametrosSomenteLeitura.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine("Erros: " + Erros.ToString(CultureInfo.CurrentCulture));
            }

            // TrimEnd drops the newline left by the last AppendLine, so the text ends on its last
            // data line.
            return sb.ToString().TrimEnd();
        }
    }
}
