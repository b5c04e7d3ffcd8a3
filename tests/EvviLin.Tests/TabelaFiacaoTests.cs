/*
 * Tests the wiring table command on the TabelaFiacao model by writing wiring lines into elements
 * with the schema and writer of the trays command, then calling the private steps of
 * CmdTabelaFiacao through reflection. Private nested record and option types are built with Novo
 * and wrapped in typed lists with Lista, so the private methods accept them. One test replays the
 * whole chain that Execute runs after the dialog: collect records, apply cable types, descriptions
 * and phases, fix empty sections, build table rows, then create the schedules in one transaction.
 * The other tests each check one rule on hand-built records: tray coverage, per-section rounding,
 * dropped conductors, phase resolution and cable type normalising.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using EvviLin.Commands;
using Xunit;

namespace EvviLin.Tests
{
    /// <summary>
    /// Tabela de Fiação sobre Models/TabelaFiacao.json: QDC-01 com o circuito 1 ("Tomadas Sala"),
    /// eletrodutos 70 (3 m) e 71 (2 m) e o leito 80 (10 m), este acima do espaço Sala. A fiação é gravada nos elementos como a
    /// Fiação Automática e as Eletrocalhas a gravam; os testes seguem o Execute depois da janela.
    /// </summary>
    public class TabelaFiacaoTests
    {
        private static Document Abrir([CallerFilePath] string fonte = "")
        {
            string caminho = Path.Combine(Path.GetDirectoryName(fonte), "Models", "TabelaFiacao.json");
            return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(caminho);
        }

        /// <summary>
        /// Delegates to the reflection invoker in EletrocalhasTests, with CmdTabelaFiacao as the
        /// target type.
        /// </summary>
        private static object C(string metodo, params object[] args) { return EletrocalhasTests.Chamar(typeof(CmdTabelaFiacao), metodo, args); }

        private static object Novo(string tipo, params object[] camposEValores)
        {
            // The true argument lets Activator use a non-public constructor of the private nested
            // type.
            object o = Activator.CreateInstance(typeof(CmdTabelaFiacao).GetNestedType(tipo, BindingFlags.NonPublic), true);
            // Arguments come as name/value pairs; each name is set as a field when one exists,
            // otherwise as a property, so an odd count or an unknown name throws.
            for (int i = 0; i < camposEValores.Length; i += 2)
            {
                FieldInfo f = o.GetType().GetField((string)camposEValores[i]);
                if (f != null) f.SetValue(o, camposEValores[i + 1]);
                else o.GetType().GetProperty((string)camposEValores[i]).SetValue(o, camposEValores[i + 1]);
            }
            return o;
        }

        private static IList Lista(string tipo, params object[] itens)
        {
            // Builds a List<T> of the private nested type rather than List<object>, because the
            // private methods take typed lists and reflection would reject a mismatched list type.
            var lista = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(CmdTabelaFiacao).GetNestedType(tipo, BindingFlags.NonPublic)));
            foreach (object o in itens) lista.Add(o);
            return lista;
        }

        /// <summary>Grava as linhas no elemento com o schema e o gravador das Eletrocalhas.</summary>
        private static void Gravar(Document doc, long id, params string[] linhas)
        {
            // The writer's schema and its Dados field are used, so the lines are stored exactly as
            // the trays command stores them; the caller must have a transaction open.
            var schema = (Schema)EletrocalhasTests.Chamar(typeof(CmdEletrocalhas), "ObterOuCriarSchemaFiacao");
            EletrocalhasTests.Chamar(typeof(CmdEletrocalhas), "SalvarLinhasStorage", doc.GetElement(new ElementId(id)), schema, schema.GetField("Dados"), linhas.ToList());
        }

        private static List<List<string>> Linhas(ViewSchedule vs)
        {
            // LastRowNumber and LastColumnNumber are inclusive indexes, hence the + 1 in both
            // ranges.
            TableSectionData corpo = vs.GetTableData().GetSectionData(SectionType.Body);
            return Enumerable.Range(0, corpo.LastRowNumber + 1)
                .Select(r => Enumerable.Range(0, corpo.LastColumnNumber + 1).Select(c => vs.GetCellText(SectionType.Body, r, c)).ToList())
                .ToList();
        }

        [Fact]
        public void ListaDeCabosDoQdc_MontadaDaFiacaoGravadaNosEletrodutos()
        {
            Document doc = Abrir();
            using (var t = new Transaction(doc, "Fiação"))
            {
                t.Start();
                // O eletroduto 71 grafa o QDC de outro jeito ("QDC 01"): entra no mesmo escopo e nas mesmas tabelas.
                foreach (long id in new long[] { 70, 71 })
                    Gravar(doc, id, "SCEMETA\t2\t1", id == 70 ? "QDC\tQDC-01" : "QDC\tQDC 01", "REG\t1\tFase A\t2,5\t1", "REG\t1\tNeutro\t2,5\t1", "REG\t1\tTerra\t2,5\t1");
                t.Commit();
            }

            // O mesmo caminho do Execute depois da janela, para o QDC escolhido.
            var qdcs = (List<string>)C("ObterQdcsReaisDoDocumento", doc);
            Assert.Equal(new[] { "QDC-01" }, qdcs);
            object opcoes = C("ClonarOpcoesParaQdc", Novo("TabelaFiacaoOpcoes"), "QDC-01");
            // Records from both conduits are gathered and narrowed to the QDC-01 scope; the empty
            // list supplies no extra rows.
            object registros = C("PrepararRegistrosParaEscopoQdc", C("ColetarRegistrosDosEletrodutos", doc, qdcs), "QDC-01", qdcs, "QDC-01", new List<string[]>());
            C("AplicarTipoCaboDoQdc", registros, C("LerTiposDeCaboPorCircuitoDoQdc", doc, "QDC-01"));
            object descricoes = C("LerDescricoesPorCircuitoDoQdc", doc, "QDC-01");
            C("AplicarFasesDoQdc", registros, C("LerFasesPorCircuitoDoQdc", doc, "QDC-01"));
            C("CorrigirSecoesVaziasPorCircuito", registros);
            object tabela = C("MontarRegistrosDeTabela", registros, opcoes, descricoes);
            // Parameters, generic records, schedules and their opening order are all created in
            // one transaction, with the project parameters first because the records and schedules
            // use them.
            using (var t = new Transaction(doc, "Tabelas"))
            {
                t.Start();
                C("GarantirParametrosProjeto", doc.Application, doc);
                C("CriarRegistrosGenericos", doc, tabela);
                C("CriarSchedules", doc, opcoes);
                C("OrganizarAberturaSchedules", doc, opcoes);
                t.Commit();
            }

            var tabelas = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToDictionary(v => v.Name);
            // 3 m + 2 m por condutor; 10% de sobra e arredondamento de 1 m distribuídos na seção (16,5 -> 17 m).
            Assert.Equal(new[]
            {
                "Tipo De Cabo | Condutor | Cor | Seção (mm²) | Líquido (m) | Sobra (%) | Final (m)",
                " | Fase A | Vermelho | 2,5 | 5 | 10 | 6",
                " | Neutro | Azul Claro | 2,5 | 5 | 10 | 6",
                " | Terra | Verde-Amarelo | 2,5 | 5 | 10 | 5"
            }, Linhas(tabelas["BELRAVEL - Lista De Cabos - QDC-01"]).Select(l => string.Join(" | ", l)));
            Assert.Contains(new List<string> { "QDC-01", "1", "Tomadas Sala", "Fase A", "2,5", "1", "5", "10", "6" }, Linhas(tabelas["BELRAVEL - Fiação Por Circuito - QDC-01"]));
            List<List<string>> resumo = Linhas(tabelas["BELRAVEL - Resumo De Fiação - QDC-01"]);
            Assert.Contains(new List<string> { "Circuitos", "1" }, resumo);
            // The summary total is the rounded section total, not the sum of the unrounded 16.5 m.
            Assert.Contains(new List<string> { "Total Geral Com Sobra", "17 m" }, resumo);
        }

        [Fact]
        public void LeitoComTraySeg_ContaSoAFracaoCobertaPeloCircuito_ComORegistroFinal()
        {
            Document doc = Abrir();
            using (var t = new Transaction(doc, "Fiação"))
            {
                t.Start();
                // Two segment lines cover overlapping fractions of the tray, and two REG3 lines
                // are marked FINAL and PRELIMINAR.
                Gravar(doc, 80, "SCEMETA\t2\t1", "QDC\tQDC-01", "TRAYSEG\t60\t1\t50\t0\t0.4", "TRAYSEG\t60\t1\t50\t0.6\t0.3",
                    "REG3\t1\tFase A\t2,5\t1\t50\tQDC-01\tFINAL", "REG3\t1\tNeutro\t2,5\t1\t50\tQDC-01\tPRELIMINAR");
                t.Commit();
            }

            IEnumerable registros = (IEnumerable)C("ColetarRegistrosDosEletrodutos", doc, new List<string> { "QDC-01" });
            // Only the FINAL record is collected; the PRELIMINAR Neutro line yields no record.
            object r = Assert.Single(registros.Cast<object>());
            Assert.Equal("80", EletrocalhasTests.Campo(r, "EletrodutoId"));
            // O leito passa acima do espaço Sala: entra nele pela meia-altura do espaço.
            Assert.Equal("Sala 101", EletrocalhasTests.Campo(r, "Ambiente"));
            Assert.Equal("Fase A", EletrocalhasTests.Campo(r, "Condutor"));
            // União de 0-0,4 e 0,3-0,6 = 60% dos 10 m do leito.
            Assert.Equal(6.0, (double)EletrocalhasTests.Campo(r, "LiquidoM"), 2);
        }

        [Fact]
        public void ArredondamentoPorSecao_TotalArredondadoUmaVezEDistribuidoPelosMaioresRestos()
        {
            // Three Fase A rows of 12, 9 and 4 m in the same 4 mm² section, with no spare and 5 m
            // rounding.
            IList linhas = Lista("RegistroTabelaNovo",
                Novo("RegistroTabelaNovo", "Qdc", "QDC-01", "Circuito", "1", "Condutor", "Fase A", "Secao", "4", "LiquidoM", 12.0),
                Novo("RegistroTabelaNovo", "Qdc", "QDC-01", "Circuito", "2", "Condutor", "Fase A", "Secao", "4", "LiquidoM", 9.0),
                Novo("RegistroTabelaNovo", "Qdc", "QDC-01", "Circuito", "3", "Condutor", "Fase A", "Secao", "4", "LiquidoM", 4.0));

            C("PadronizarArredondamentoFinalPorSecao", linhas, Novo("TabelaFiacaoOpcoes", "SobraPercentual", 0.0, "ArredondamentoM", 5.0));

            // 25 m na seção: pisos 10, 5 e 0; os dois passos que faltam vão aos restos de 4 m.
            Assert.Equal(new[] { 10.0, 10.0, 5.0 }, linhas.Cast<object>().Select(x => (double)EletrocalhasTests.Campo(x, "FinalM")));
        }

        [Fact]
        public void CondutoresFantasmas_ParaleloETerraCurtoDeIluminacaoNaoEntramNaListaDeCabos()
        {
            // Builds a conduit record of QDC-01 in room Sala with a 2.5 mm² section; only circuit,
            // conductor and length vary.
            Func<string, string, double, object> registro = (circuito, condutor, metros) => Novo("RegistroFiacaoNovo",
                "Qdc", "QDC-01", "Ambiente", "Sala", "Circuito", circuito, "Condutor", condutor, "Secao", "2,5", "Quantidade", 1, "LiquidoM", metros, "TipoCabo", "", "EletrodutoId", "70");
            IList registros = Lista("RegistroFiacaoNovo",
                registro("1", "Fase A", 5.0), registro("1", "Paralelo", 5.0), registro("1", "Terra", 5.0),
                registro("2", "Fase A", 12.0), registro("2", "Terra", 0.8));
            var descricoes = new Dictionary<string, string> { { "1", "Tomadas" }, { "2", "Iluminação Sala" } };

            // Default options are used, and descriptions map circuit 1 to sockets and circuit 2 to
            // lighting.
            IEnumerable tabela = (IEnumerable)C("MontarRegistrosDeTabela", registros, Novo("TabelaFiacaoOpcoes"), descricoes);

            // Only Lista De Cabos rows are checked, keyed by conductor and summed over circuits.
            var lista = tabela.Cast<object>().Where(x => (string)EletrocalhasTests.Campo(x, "TabelaTipo") == "Lista De Cabos")
                .ToDictionary(x => (string)EletrocalhasTests.Campo(x, "Condutor"), x => (double)EletrocalhasTests.Campo(x, "LiquidoM"));
            // O terra de 0,8 m da iluminação sai; o do circuito de tomadas fica.
            Assert.Equal(new Dictionary<string, double> { { "Fase A", 17.0 }, { "Terra", 5.0 } }, lista);
        }

        [Fact]
        public void FaseGenericaDoCircuito12B_RecebeAFaseDaPropriaLinhaDoQdc()
        {
            // Como a leitura da tabela do QDC registra as linhas 12A (fase A) e 12B (fase B), cada uma também sob "12".
            var mapa = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var linha in new[] { new[] { "12A", "Fase A" }, new[] { "12B", "Fase B" } })
            {
                C("RegistrarFasesCircuito", mapa, linha[0], new List<string> { linha[1] });
                C("RegistrarFasesCircuito", mapa, "12", new List<string> { linha[1] });
            }
            object fase = Novo("RegistroFiacaoNovo", "Qdc", "QDC-01", "Ambiente", "Sala", "Circuito", "12B", "Condutor", "Fase", "Secao", "2,5", "Quantidade", 1, "LiquidoM", 5.0, "EletrodutoId", "70");

            // The record says only "Fase" on circuit 12B; its own key 12B holds just Fase B, so
            // that phase replaces the generic name.
            C("AplicarFasesDoQdc", Lista("RegistroFiacaoNovo", fase), mapa);

            Assert.Equal("Fase B", EletrocalhasTests.Campo(fase, "Condutor"));
        }

        [Fact]
        public void TipoDeInstalacaoComAPalavraCabo_FicaComoTipoDoCircuito()
        {
            // A value naming an actual cable stays as given, while the bare label "Tipo de Cabo"
            // normalises to empty.
            Assert.Equal("Cabo flexível 750 V", C("NormalizarTipoCabo", "Cabo flexível 750 V"));
            Assert.Equal("", C("NormalizarTipoCabo", "Tipo de Cabo"));
        }
    }
}
