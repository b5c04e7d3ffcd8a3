/*
 * Stores selectivity tables as pipe-delimited lines in one string field of an Extensible Storage
 * entity on the document's Project Information, and uses those tables to judge upstream/downstream
 * breaker pairs. Gravar creates the schema on first use and rewrites the whole field, while Ler
 * parses both the 18/19-field layout that Gravar writes and an older 8-field layout.
 * ObterMelhorCombinacao filters tables by models, manufacturer and voltage coverage, then picks
 * the closest voltage. AplicarResultadoTabela copies the chosen table's data onto a selectivity
 * item and sets Resultado, Status and ComprovadaPorTabela from the result type and the local
 * short-circuit current. GarantirPrioridadeResultadoTabela recomputes the same verdict from the
 * fields already stored on the item, without any table lookup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace EvviLin.Commands
{
    /// <summary>
    /// Persistência de tabelas de seletividade na Project Information.
    /// </summary>
    internal static partial class BelravelTabelaSelectividadeService
    {
        /// <summary>
        /// Name of the single string field in the schema; Ler and Gravar both look it up by this
        /// name, so changing it makes previously stored text unreachable through GetField.
        /// </summary>
        private const string FieldName = "DadosTabelasSelectividade";

        /// <summary>
        /// Never returns null: a missing document, Project Information, schema or entity each
        /// yields an empty collection.
        /// </summary>
        public static ObservableCollection<BelravelTabelaSelectividadeItem> Ler(Document doc)
        {
            var lista = new ObservableCollection<BelravelTabelaSelectividadeItem>();
            // The empty catch keeps any items added before a failure and returns them, so callers
            // get no error for a broken entry.
            try
            {
                if (doc?.ProjectInformation == null) return lista;
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return lista;
                var entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return lista;
                // A stored null becomes an empty string, which splits into zero lines.
                var raw = entity.Get<string>(schema.GetField(FieldName)) ?? "";
                foreach (string line in raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Gravar writes lines with AppendLine, so a trailing carriage return can
                    // remain after splitting on '\n' and must be trimmed before splitting on '|'.
                    var p = line.TrimEnd('\r').Split('|');
                    // Lines with fewer than 8 fields are skipped without notice.
                    if (p.Length >= 8)
                    {
                        // With 19 fields, only the marker "IMPORTADO_PROJETISTA" (any case) marks
                        // the table as designer-imported, so "OFICIAL_BELRAVEL" or any other text
                        // gives false. With exactly 18 fields there is no marker and the table
                        // counts as imported.
                        if (p.Length >= 18)
                        {
                            lista.Add(new BelravelTabelaSelectividadeItem
                            {
                                Fabricante = Dec(p[0]), FamiliaMontante = Dec(p[1]), ModeloMontante = Dec(p[2]),
                                CorrenteMontanteA = Dbl(p[3]), PolosMontante = Int(p[4]),
                                FamiliaJusante = Dec(p[5]), ModeloJusante = Dec(p[6]), CorrenteJusanteA = Dbl(p[7]),
                                PolosJusante = Int(p[8]), CurvaJusante = Dec(p[9]), TensaoV = Dbl(p[10]),
                                TipoResultado = Dec(p[11]), LimiteKa = Dbl(p[12]), Fonte = Dec(p[13]),
                                Edicao = Dec(p[14]), Pagina = Dec(p[15]), Condicoes = Dec(p[16]), Observacao = Dec(p[17]),
                                ImportadaProjetista = p.Length >= 19 ? string.Equals(Dec(p[18]), "IMPORTADO_PROJETISTA", StringComparison.OrdinalIgnoreCase) : true
                            });
                        }
                        else
                        {
                        // Lines of 8 to 17 fields use the older layout: manufacturer, both models,
                        // voltage, result type, limit, source and note. Family, current, poles,
                        // curve, edition, page and conditions keep their defaults. A 12-field line
                        // lands here, and p[8] to p[11] are ignored.
                        lista.Add(new BelravelTabelaSelectividadeItem
                        {
                            Fabricante = Dec(p[0]), ModeloMontante = Dec(p[1]), ModeloJusante = Dec(p[2]),
                            TensaoV = Dbl(p[3]), TipoResultado = Dec(p[4]), LimiteKa = Dbl(p[5]),
                            Fonte = Dec(p[6]), Observacao = Dec(p[7]),
                            ImportadaProjetista = true
                        });}
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Replaces all stored tables with the given items, and null items are skipped. A null list
        /// writes an empty string, which clears the stored tables. A null document or missing
        /// Project Information throws before anything is written.
        /// </summary>
        public static void Gravar(Document doc, IEnumerable<BelravelTabelaSelectividadeItem> itens)
        {
            if (doc?.ProjectInformation == null) throw new InvalidOperationException("Documento inválido.");
            var schema = Schema.Lookup(SchemaGuid);
            // Schema.Lookup finds a schema already registered in the session. Only when none
            // exists is it built, with public read/write access and the one string field.
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Tabelas_Selectividade");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }
            var sb = new StringBuilder();
            // Each line holds 19 fields in the exact order Ler's 18+ branch reads them, so the two
            // must change together. Numbers use invariant culture and "0.###", so 12.34567 kA is
            // stored as "12.346" with a dot whatever the Revit locale.
            foreach (var i in itens ?? Enumerable.Empty<BelravelTabelaSelectividadeItem>())
            {
                if (i == null) continue;
                sb.AppendLine(string.Join("|", new[] {
                    Enc(i.Fabricante), Enc(i.FamiliaMontante), Enc(i.ModeloMontante), i.CorrenteMontanteA.ToString("0.###", CultureInfo.InvariantCulture), i.PolosMontante.ToString(CultureInfo.InvariantCulture),
                    Enc(i.FamiliaJusante), Enc(i.ModeloJusante), i.CorrenteJusanteA.ToString("0.###", CultureInfo.InvariantCulture), i.PolosJusante.ToString(CultureInfo.InvariantCulture), Enc(i.CurvaJusante), i.TensaoV.ToString("0.###", CultureInfo.InvariantCulture), Enc(i.TipoResultado), i.LimiteKa.ToString("0.###", CultureInfo.InvariantCulture),
                    Enc(i.Fonte), Enc(i.Edicao), Enc(i.Pagina), Enc(i.Condicoes), Enc(i.Observacao), Enc(i.ImportadaProjetista ? "IMPORTADO_PROJETISTA" : "OFICIAL_BELRAVEL")
                }));
            }
            // If the document is not already modifiable, this method opens and commits its own
            // transaction. Otherwise the write joins the caller's open transaction, and started
            // stays false so the caller keeps ownership.
            bool started = !doc.IsModifiable;
            Transaction t = null;
            try
            {
                if (started) { t = new Transaction(doc, "BELRAVEL - Tabelas de seletividade"); t.Start(); }
                var e = new Entity(schema);
                e.Set<string>(schema.GetField(FieldName), sb.ToString());
                doc.ProjectInformation.SetEntity(e);
                if (started) t.Commit();
            }
            catch
            {
                // Rolls back only a transaction this method opened and that is still in progress,
                // then rethrows so the caller still sees the failure.
                if (started && t != null && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                throw;
            }
        }

        // ============================================================
        // CONSULTA AUTOMÁTICA DAS TABELAS DO PROJETISTA
        // ============================================================
        internal static double TensaoReferenciaTabela(double tensaoCircuitoV)
        {
            // Maps a circuit voltage to the table voltage used for ranking. Zero or less gives 0,
            // and up to 150 V is kept (127 stays 127). From 150 to 250 V the result is 230 (220
            // gives 230), and from 300 to 440 V it is 400 (380 gives 400). Anything else, such as
            // 270 or 480, is returned unchanged.
            if (tensaoCircuitoV <= 0) return 0;
            if (tensaoCircuitoV <= 150.0) return tensaoCircuitoV;
            if (tensaoCircuitoV <= 250.0) return 230.0;
            if (tensaoCircuitoV >= 300.0 && tensaoCircuitoV <= 440.0) return 400.0;
            return tensaoCircuitoV;
        }
        /// <summary>
        /// An unknown voltage (0 or less) on either side counts as compatible. Circuits up to 150 V
        /// accept tables at 100–150 V or 200–250 V. Circuits over 150 and up to 250 V need 200–250
        /// V, and 300–440 V circuits need 300–440 V.
        /// </summary>
        internal static bool TensaoTabelaCompativel(double tensaoTabelaV, double tensaoCircuitoV)
        {
            if (tensaoTabelaV <= 0 || tensaoCircuitoV <= 0) return true;
            if (tensaoCircuitoV <= 150.0)
                return (tensaoTabelaV >= 100.0 && tensaoTabelaV <= 150.0) || (tensaoTabelaV >= 200.0 && tensaoTabelaV <= 250.0);
            if (tensaoCircuitoV <= 250.0)
                return tensaoTabelaV >= 200.0 && tensaoTabelaV <= 250.0;
            if (tensaoCircuitoV >= 300.0 && tensaoCircuitoV <= 440.0)
                return tensaoTabelaV >= 300.0 && tensaoTabelaV <= 440.0;
            // For other voltages the tolerance is the larger of 5 V and 5 %: a 480 V circuit
            // accepts 456–504 V, and a 60 V circuit accepts 55–65 V.
            return Math.Abs(tensaoTabelaV - tensaoCircuitoV) <= Math.Max(5.0, tensaoCircuitoV * 0.05);
        }

        /// <summary>
        /// A null table is never accepted. Example: a 400 V table fails the range check for a 220 V
        /// circuit, which needs 200–250 V, yet is still accepted when its text contains one of the
        /// 220–415 V markers.
        /// </summary>
        private static bool TabelaSeletividadeAbrangeTensao(BelravelTabelaSelectividadeItem tabela, double tensaoCircuitoV)
        {
            if (tabela == null) return false;

            // 1) Compatibilidade direta por intervalo de tensão.
            if (TensaoTabelaCompativel(tabela.TensaoV, tensaoCircuitoV)) return true;

            // 2) Compatibilidade documental:
            // Quando a fonte, as condições ou a observação da tabela declaram aplicação de 220 V até 415 V,
            // a tabela pode ser usada para circuitos entre 200 V e 440 V.
            string txt = N((tabela.Fonte ?? string.Empty) + " " +
                           (tabela.Condicoes ?? string.Empty) + " " +
                           (tabela.Observacao ?? string.Empty));

            // The markers are searched in the output of N, so they match only text that N turns
            // into one of these three forms.
            bool faixaDocumentada220A415V = txt.Contains("220A415V") ||
                                            txt.Contains("220ATE415V") ||
                                            txt.Contains("220415V");

            return faixaDocumentada220A415V && tensaoCircuitoV >= 200.0 && tensaoCircuitoV <= 440.0;
        }
/// <summary>
/// Returns null when either model is blank. Models must match after N, and the table's manufacturer
/// must be blank or match either side's manufacturer. Tables without a voltage rank last (99999),
/// and the rest rank by distance to TensaoReferenciaTabela. OrderBy is stable, so ties keep input
/// order. Example: for a 220 V circuit the reference is 230, so a 230 V table (distance 0) beats a
/// 220 V table (distance 10).
/// </summary>
public static BelravelTabelaSelectividadeItem ObterMelhorCombinacao(
            IEnumerable<BelravelTabelaSelectividadeItem> tabelas,
            string fabricanteMontante, string modeloMontante,
            string fabricanteJusante, string modeloJusante,
            double tensaoCircuitoV)
        {
            if (string.IsNullOrWhiteSpace(modeloMontante) || string.IsNullOrWhiteSpace(modeloJusante)) return null;
            string fm = N(fabricanteMontante), fj = N(fabricanteJusante);
            return (tabelas ?? Enumerable.Empty<BelravelTabelaSelectividadeItem>())
                .Where(x => x != null && N(x.ModeloMontante) == N(modeloMontante) && N(x.ModeloJusante) == N(modeloJusante))
                .Where(x => string.IsNullOrWhiteSpace(x.Fabricante) || N(x.Fabricante) == fm || N(x.Fabricante) == fj)
                .Where(x => TabelaSeletividadeAbrangeTensao(x, tensaoCircuitoV))
                .OrderBy(x => x.TensaoV <= 0 ? 99999 : Math.Abs(x.TensaoV - TensaoReferenciaTabela(tensaoCircuitoV)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs the same selection on the table list returned by LerComPadroesOficiais for the
        /// document.
        /// </summary>
        public static BelravelTabelaSelectividadeItem ObterMelhorCombinacao(
            Document doc,
            string fabricanteMontante, string modeloMontante,
            string fabricanteJusante, string modeloJusante,
            double tensaoCircuitoV)
        {
            return ObterMelhorCombinacao(LerComPadroesOficiais(doc),
                fabricanteMontante, modeloMontante, fabricanteJusante, modeloJusante, tensaoCircuitoV);
        }

        /// <summary>
        /// Judges the item against the table list returned by LerComPadroesOficiais for the
        /// document.
        /// </summary>
        public static void AplicarResultadoTabela(Document doc, BelravelSelectividadeItem item)
        {
            AplicarResultadoTabela(LerComPadroesOficiais(doc), item);
        }


        public static void AplicarResultadoTabela(IEnumerable<BelravelTabelaSelectividadeItem> tabelas, BelravelSelectividadeItem item)
        {
            if (item == null) return;
            double v = item.TensaoCircuitoV;
            // Clears every table-derived field first, so a previous lookup's data never survives.
            // Resultado is not cleared, which keeps the generic result when no table applies.
            item.TensaoTabelaV = 0; item.ComprovadaPorTabela = false; item.TipoSelectividadeTabela = "";
            item.LimiteSelectividadeTabelaKa = 0; item.FonteTabelaSelectividade = ""; item.TabelaSelectividadeImportadaProjetista = false;
            if (string.IsNullOrWhiteSpace(item.ModeloMontante) || string.IsNullOrWhiteSpace(item.ModeloJusante))
            {
                item.Status = "Tabela do fabricante não consultada — modelos associados ausentes";
                return;
            }
            string fm = N(item.FabricanteMontante), fj = N(item.FabricanteJusante);
            var t = ObterMelhorCombinacao(tabelas, item.FabricanteMontante, item.ModeloMontante, item.FabricanteJusante, item.ModeloJusante, v);
            // With no matching table, either manufacturer containing the text checked here gives a
            // not-proven verdict. Any other manufacturer only gets a status message, and Resultado
            // stays unchanged.
            if (t == null)
            {
                if (fm.Contains("STECK") || fj.Contains("STECK"))
                {
                    item.Resultado = "Não comprovada pelo fabricante — Steck não disponibiliza tabela oficial de seletividade";
                    item.Status = "Não comprovada pelo fabricante";
                    item.ComprovadaPorTabela = false;
                    return;
                }
                item.Status = "Combinação não encontrada na tabela do fabricante — resultado genérico mantido";
                return;
            }
            // These copied fields are what AplicarResultadoTotalTabela and
            // GarantirPrioridadeResultadoTabela read later.
            item.TensaoTabelaV = t.TensaoV;
            item.TipoSelectividadeTabela = t.TipoResultado;
            item.LimiteSelectividadeTabelaKa = t.LimiteKa;
            item.FonteTabelaSelectividade = t.Fonte;
            item.TabelaSelectividadeImportadaProjetista = t.ImportadaProjetista;
            string tipo = N(t.TipoResultado);
            // Result types are matched as substrings of the N output. The non-selective check runs
            // first, so a type naming both "NAO SELETIVA" and "TOTAL" is never taken as total.
            // ComprovadaPorTabela stays false here because of the earlier reset.
            if (tipo.Contains("NAOSELETIVA") || tipo.Contains("NAOSELECTIVA"))
            {
                item.Resultado = t.ImportadaProjetista ? "Não seletiva — combinação indicada na tabela importada pelo projetista" : "Não seletiva — combinação indicada pelo fabricante"; item.Status = t.ImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada"; return;
            }
            if (tipo.Contains("TOTAL"))
            {
                // A limit of 0 or less means no limit, so total selectivity is proven at any Icc.
                // The 0.0001 kA margin lets a current equal to the limit pass: with a 10 kA limit,
                // 10.00005 kA passes and 10.001 kA fails.
                if (t.LimiteKa > 0 && item.IccDisponivelKa > t.LimiteKa + 0.0001)
                {
                    item.Resultado = "Não comprovada — seletividade total declarada até " + t.LimiteKa.ToString("0.###", CultureInfo.CurrentCulture) +
                        " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA → limite excedido";
                    item.Status = t.ImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada";
                    item.ComprovadaPorTabela = false;
                    return;
                }
                AplicarResultadoTotalTabela(item);
                return;
            }
            // Partial selectivity needs a positive limit. With a 6 kA limit, an Icc of 4.5 kA is
            // proven and 7.2 kA is not. Display text uses the current culture, unlike the
            // invariant storage format.
            if (tipo.Contains("PARCIAL"))
            {
                if (t.LimiteKa <= 0) { item.Resultado = "Tabela parcial sem limite de Icc válido"; item.Status = "Dados da tabela incompletos"; return; }
                if (item.IccDisponivelKa <= t.LimiteKa + 0.0001)
                {
                    item.Resultado = (t.ImportadaProjetista ? "Comprovada por tabela importada pelo projetista — seletividade parcial até " : "Seletividade parcial comprovada até ") + t.LimiteKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"; item.Status = t.ImportadaProjetista ? "Comprovada por tabela importada pelo projetista" : "Comprovada por tabela do fabricante"; item.ComprovadaPorTabela = true;
                }
                else
                {
                    item.Resultado = "Não comprovada — seletividade parcial até " + t.LimiteKa.ToString("0.###", CultureInfo.CurrentCulture) +
                        " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA → limite excedido"; item.Status = t.ImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada"; item.ComprovadaPorTabela = false;
                } return;
            }
            // An unrecognized type leaves Resultado untouched and ComprovadaPorTabela false.
            item.Status = "Tipo de resultado da tabela não reconhecido — resultado genérico mantido";
        }

        /// <summary>
        /// Reads only fields already on the item, so it must run after the table data has been
        /// copied. The manufacturer is taken from the upstream side, then the downstream side, then
        /// the word "fabricante". The limit text is added only when the limit is positive.
        /// </summary>
        private static void AplicarResultadoTotalTabela(BelravelSelectividadeItem item)
        {
            if (item == null) return;
            string fab = !string.IsNullOrWhiteSpace(item.FabricanteMontante) ? item.FabricanteMontante.Trim() :
                         !string.IsNullOrWhiteSpace(item.FabricanteJusante) ? item.FabricanteJusante.Trim() : "fabricante";
            string limite = item.LimiteSelectividadeTabelaKa > 0 ? " até " + item.LimiteSelectividadeTabelaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : string.Empty;
            if (item.TabelaSelectividadeImportadaProjetista)
            {
                item.Resultado = "Comprovada por tabela importada pelo projetista — seletividade total" + limite; item.Status = "Comprovada por tabela importada pelo projetista";
            }
            else
            {
                item.Resultado = "Comprovada por tabela oficial " + fab + " — seletividade total" + limite; item.Status = "Comprovada por tabela oficial " + fab;
            }
            item.ComprovadaPorTabela = true;
        }

        /// <summary>
        /// Recomputes the verdict from the table fields stored on the item, and does nothing when
        /// no result type was recorded, for example after a failed lookup. Unlike
        /// AplicarResultadoTabela, it sets ComprovadaPorTabela to false explicitly in the
        /// non-selective and missing-limit cases. An unrecognized type leaves the item completely
        /// unchanged, with no status message.
        /// </summary>
        public static void GarantirPrioridadeResultadoTabela(BelravelSelectividadeItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TipoSelectividadeTabela)) return;
            string tipo = N(item.TipoSelectividadeTabela);
            if (tipo.Contains("NAOSELETIVA") || tipo.Contains("NAOSELECTIVA"))
            {
                item.Resultado = item.TabelaSelectividadeImportadaProjetista ? "Não seletiva — combinação indicada na tabela importada pelo projetista" : "Não seletiva — combinação indicada pelo fabricante";
                item.Status = item.TabelaSelectividadeImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada";
                item.ComprovadaPorTabela = false;
                return;
            }
            if (tipo.Contains("TOTAL"))
            {
                // Se a Icc disponível no ponto ultrapassar o limite da tabela, a combinação não pode
                // ser comprovada como total por aquela tabela, independentemente do tipo descritivo.
                if (item.LimiteSelectividadeTabelaKa > 0 && item.IccDisponivelKa > item.LimiteSelectividadeTabelaKa + 0.0001)
                {
                    item.Resultado = "Não comprovada — seletividade total declarada até " + item.LimiteSelectividadeTabelaKa.ToString("0.###", CultureInfo.CurrentCulture) +
                        " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA → limite excedido";
                    item.Status = item.TabelaSelectividadeImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada";
                    item.ComprovadaPorTabela = false;
                    return;
                }
                AplicarResultadoTotalTabela(item);
                return;
            }
            if (tipo.Contains("PARCIAL"))
            {
                // A partial result without a positive limit cannot be checked against Icc, so it
                // is reported as incomplete data and never as proven.
                if (item.LimiteSelectividadeTabelaKa <= 0) { item.Resultado = "Tabela parcial sem limite de Icc válido"; item.Status = "Dados da tabela incompletos"; item.ComprovadaPorTabela = false; return; }
                if (item.IccDisponivelKa <= item.LimiteSelectividadeTabelaKa + 0.0001)
                {
                    item.Resultado = (item.TabelaSelectividadeImportadaProjetista ? "Comprovada por tabela importada pelo projetista — seletividade parcial até " : "Seletividade parcial comprovada até ") + item.LimiteSelectividadeTabelaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"; item.Status = item.TabelaSelectividadeImportadaProjetista ? "Comprovada por tabela importada pelo projetista" : "Comprovada por tabela do fabricante"; item.ComprovadaPorTabela = true;
                }
                else
                {
                    item.Resultado = "Não comprovada — seletividade parcial até " + item.LimiteSelectividadeTabelaKa.ToString("0.###", CultureInfo.CurrentCulture) +
                        " kA; Icc local = " + item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA → limite excedido"; item.Status = item.TabelaSelectividadeImportadaProjetista ? "Tabela importada pelo projetista consultada" : "Tabela do fabricante consultada"; item.ComprovadaPorTabela = false;
                }
            }
        }
    }
}
