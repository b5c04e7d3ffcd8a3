/*
 * Builds and shows a load check for the circuits of the quick grid circuiting window.
 * AbrirVerificacaoCargasCircuitos commits pending grid edits, renumbers circuits, and passes a
 * summary from CalcularResumoCircuitosRapidos to a modal window. That summary merges groups into
 * one entry per circuit key made from the digits in the circuit text. It totals each entry's VA
 * and amps from real loads only, and assigns a status and suggestion. For overloaded lighting or
 * outlet circuits, it names the least loaded compatible circuit as a destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SelectionEventArgs = Autodesk.Revit.UI.Events.SelectionChangedEventArgs;

namespace EvviLin.Commands
{
    /// <summary>
    /// Windows e fluxos do comando Circuitar Ambiente.
    /// Estrutura do arquivo:
    /// - CircuitarAmbienteWindow: janela WPF principal
    /// - CircuitarRapidaWindow: circuitação em grade rápida
    /// </summary>
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Janela principal de Circuitar Ambiente.
        /// </summary>
        private partial class CircuitarAmbienteWindow : Window
        {
        /// <summary>
        /// Janela da Aba 1: Circuitação Rápida em Grade.
        /// </summary>
        private partial class CircuitarRapidaWindow : Window
        {
            private void AbrirVerificacaoCargasCircuitos()
            {
                try
                {
                    try
                    {
                        // Commits the cell first and then the row, so a value still being typed
                        // reaches the bound group before the sequence and summary are read; a
                        // failure here is ignored so the check still opens.
                        _gridGrupos.CommitEdit(DataGridEditingUnit.Cell, true);
                        _gridGrupos.CommitEdit(DataGridEditingUnit.Row, true);
                    }
                    catch { }

                    // Circuit numbering is normalised before the summary is built, so the keys and
                    // ordering shown in the window match the grid after the refresh below.
                    NormalizarSequenciaCircuitosComoRevitRapido(_grupos.ToList());
                    if (_gridGrupos != null) { _gridGrupos.Items.Refresh(); }

                    // The window gets a computed summary plus the live _grupos collection, not a
                    // copy; any change it makes to groups is seen by the recalculation after the
                    // dialog closes.
                    var janela = new VerificacaoCargasCircuitosWindow(CalcularResumoCircuitosRapidos(_grupos.ToList()), _grupos);
                    BelravelApplyLayoutRecursive(janela);
                    janela.ShowDialog();

                    // Runs only after the modal dialog returns, so descriptions reflect whatever
                    // circuit changes were made inside it.
                    RecalcularDescricoesRapidasPorCircuito(_grupos.ToList());
                    if (_gridGrupos != null) { _gridGrupos.Items.Refresh(); }
                }
                catch (Exception ex)
                {
                    // Any exception from the whole flow is reported in a dialog instead of
                    // propagating out of the window.
                    TaskDialog.Show("BELRAVEL Electric Tools - Verificar Cargas", "Não foi possível verificar as cargas dos circuitos:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Reduces a circuit label to its digit runs joined by commas, so labels that differ
            /// only in prefix or separators share one key. Example: "C03" gives "3", and "3 + 5"
            /// gives "3,5". A label with no digits, such as "QD", comes back trimmed; null or blank
            /// gives an empty string.
            /// </summary>
            private static string ChaveCircuitoResumoCompletoRapido(string circuito)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(circuito)) return string.Empty;

                    List<int> numeros = new List<int>();
                    string buffer = string.Empty;

                    foreach (char ch in circuito)
                    {
                        if (char.IsDigit(ch))
                        {
                            buffer += ch;
                        }
                        else
                        {
                            int n;
                            // A non-digit ends the current run; an empty buffer or a run too long
                            // for int fails TryParse and is dropped.
                            if (int.TryParse(buffer, out n)) numeros.Add(n);
                            buffer = string.Empty;
                        }
                    }

                    int finalNumero;
                    // Flushes a digit run that reaches the end of the text, which no separator
                    // would close.
                    if (int.TryParse(buffer, out finalNumero)) numeros.Add(finalNumero);

                    if (numeros.Count == 0) return circuito.Trim();
                    return string.Join(",", numeros.Select(delegate(int n) { return n.ToString(CultureInfo.InvariantCulture); }).ToArray());
                }
                catch
                {
                    return circuito ?? string.Empty;
                }
            }

            /// <summary>
            /// Produces one summary row per circuit key. It returns an empty list for null or empty
            /// input, and returns whatever was built so far if an unexpected error occurs.
            /// </summary>
            private static List<ResumoCircuitoRapido> CalcularResumoCircuitosRapidos(List<CircuitarGrupoRapido> grupos)
            {
                var resultado = new List<ResumoCircuitoRapido>();

                try
                {
                    if (grupos == null || grupos.Count == 0) return resultado;

                    // Case-insensitive keys, so groups whose labels normalise to the same key are
                    // merged into one circuit.
                    var completos = new Dictionary<string, List<CircuitarGrupoRapido>>(StringComparer.OrdinalIgnoreCase);
                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        try
                        {
                            if (g == null || string.IsNullOrWhiteSpace(g.Circuito)) continue;

                            string chave = ChaveCircuitoResumoCompletoRapido(g.Circuito);
                            // Falls back to the trimmed label when the key is blank, so the group
                            // is still counted.
                            if (string.IsNullOrWhiteSpace(chave)) chave = g.Circuito.Trim();

                            if (!completos.ContainsKey(chave)) completos[chave] = new List<CircuitarGrupoRapido>();
                            completos[chave].Add(g);
                        }
                        catch { }
                    }

                    foreach (KeyValuePair<string, List<CircuitarGrupoRapido>> par in completos)
                    {
                        try
                        {
                            List<CircuitarGrupoRapido> itens = par.Value ?? new List<CircuitarGrupoRapido>();
                            // Each group's amps use that group's own voltage, so totalA is a sum
                            // of per-group currents, not totalVa divided by one voltage.
                            double totalVa = itens.Sum(delegate(CircuitarGrupoRapido g) { return PotenciaResumoGrupoRapido(g); });
                            double totalA = itens.Sum(delegate(CircuitarGrupoRapido g) { return CorrenteResumoGrupoRapido(g); });
                            bool temIlum = itens.Any(delegate(CircuitarGrupoRapido g) { return g != null && TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO"; });
                            bool temTom = itens.Any(delegate(CircuitarGrupoRapido g) { return g != null && TipoCompatibilidadeCircuitoRapido(g) == "TOMADA"; });
                            bool temForca = itens.Any(delegate(CircuitarGrupoRapido g) { return g != null && TipoCompatibilidadeCircuitoRapido(g) == "FORCA"; });
                            // The strictest editable Máx (A) among the merged groups governs the
                            // circuit; 16 A is only used if the list were empty.
                            double limite = itens.Count > 0 ? itens.Min(delegate(CircuitarGrupoRapido g) { return LimiteCorrenteGrupoRapido(g); }) : 16.0;
                            string status = "OK";
                            string sugestao = "Manter como está.";
                            string destino = string.Empty;

                            // Na circuitação rápida, a coluna Máx (A) é editável.
                            // Portanto o resumo deve respeitar o limite manual/padrão 16 A,
                            // e não recalcular automaticamente pela tensão como o Dimensionamento.
                            double tensao = itens.Count > 0 ? TensaoGrupoRapido(itens.FirstOrDefault()) : 0.0;
                            // Converts the amp limit to a VA limit using the first group's
                            // voltage. Example: 16 A at 127 V gives 2032 VA; a total of 2500 VA
                            // then leaves an excess of 468 VA. Without a positive voltage, both
                            // values stay 0.
                            double maxPorTensao = tensao > 0.0 ? limite * tensao : 0.0;
                            double excedenteVa = maxPorTensao > 0.0 ? Math.Max(0.0, totalVa - maxPorTensao) : 0.0;
                            // The status is decided on amps, not VA. Example: two 1200 VA groups
                            // at 127 V give about 18.9 A, which is above 16 A.
                            if (totalA > limite)
                            {
                                // Força circuits are reported as exclusive even when over the
                                // limit, and no destination is searched for them.
                                if (temForca)
                                {
                                    status = "Exclusivo";
                                    sugestao = "Circuito de uso específico/força. Manter circuito exclusivo. Verificar disjuntor, seção dos condutores, queda de tensão e demais critérios no Dimensionamento.";
                                }
                                else
                                {
                                    // par.Key is the normalised key, which is what the search
                                    // compares against when excluding the current circuit.
                                    CircuitarGrupoRapido alvo = EncontrarCircuitoMenosCarregadoCompativel(grupos, par.Key, temIlum, temTom, temForca);
                                    status = "Carga Alta";
                                    if (alvo != null && !string.IsNullOrWhiteSpace(alvo.Circuito))
                                    {
                                        destino = alvo.Circuito;
                                        sugestao = "Acima da regra de sugestão por tensão. Mover parte da carga para circuito menos carregado " + alvo.Circuito + " ou dividir em novo circuito.";
                                    }
                                    else
                                    {
                                        sugestao = "Acima da regra de sugestão por tensão. Dividir em mais circuitos.";
                                    }
                                }
                            }
                            else if (temForca)
                            {
                                status = "Exclusivo";
                                sugestao = "Circuito de uso específico/força. Manter circuito exclusivo. Verificar disjuntor, seção dos condutores, queda de tensão e demais critérios no Dimensionamento.";
                            }
                            else if (temIlum)
                            {
                                status = "OK";
                                sugestao = "Residencial: pode manter as luminárias no mesmo circuito enquanto não exceder a regra de sugestão: 1270 VA em 127 V ou 2200 VA em 220 V.";
                            }

                            // Lists at most four distinct "Ambiente - Grupo" labels.
                            string ambientes = string.Join(", ", itens.Where(delegate(CircuitarGrupoRapido g) { return g != null; })
                                .Select(delegate(CircuitarGrupoRapido g) { return g.Ambiente + " - " + g.Grupo; })
                                .Distinct()
                                .Take(4)
                                .ToArray());
                            // Appends ", ..." only when the distinct label count is above four, so
                            // exactly four labels show no ellipsis.
                            if (itens.Select(delegate(CircuitarGrupoRapido g) { return g != null ? g.Ambiente + " - " + g.Grupo : ""; }).Distinct().Count() > 4) ambientes += ", ...";

                            resultado.Add(new ResumoCircuitoRapido
                            {
                                Circuito = par.Key,
                                PotenciaTotalVa = totalVa,
                                Grupos = ambientes,
                                Status = status,
                                Sugestao = sugestao,
                                CircuitoDestinoSugerido = destino,
                                LimiteVa = maxPorTensao,
                                ExcedenteVa = excedenteVa
                            });
                        }
                        catch { }
                    }

                    // Adjusts the finished rows using the full group list before ordering.
                    AplicarSugestaoAgruparResidualIluminacaoRapida(resultado, grupos);
                    // Orders rows by the value ObterPrimeiroNumeroCircuitoLocal gives for each
                    // key.
                    resultado = resultado.OrderBy(delegate(ResumoCircuitoRapido r) { return ObterPrimeiroNumeroCircuitoLocal(r.Circuito); }).ToList();
                }
                catch { }

                return resultado;
            }

            /// <summary>
            /// Returns the group's VA as unit power times the number of real loads; errors and null
            /// give 0.
            /// </summary>
            private static double PotenciaResumoGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null) return 0.0;
                    // v2.7.3: conta como carga apenas os equipamentos/elementos reais.
                    // Interruptores/chaves são comando e não carga. Na versão rápida, Itens também
                    // guarda uma lista visual de comandos terminais para a aba interruptores conhecer
                    // os destinos; por isso aqui precisamos ignorar esses comandos.
                    int qtdResumo;
                    // When Itens is filled, only non-command items count. Example: three items,
                    // one a switch, at 100 VA gives 200 VA; a list of only commands gives 0.
                    if (g.Itens != null && g.Itens.Count > 0)
                    {
                        qtdResumo = g.Itens.Count(delegate(CircuitarDispositivoItem i) { return i != null && !ItemEhComandoDeIluminacao(i); });
                    }
                    else
                    {
                        // Without items, Qtd is used, with a floor of 1, so Qtd 0 still counts one
                        // unit.
                        qtdResumo = Math.Max(1, g.Qtd);
                    }

                    if (qtdResumo <= 0) return 0.0;
                    // A negative unit power is treated as 0.
                    return Math.Max(0.0, g.PotenciaVa) * qtdResumo;
                }
                catch { return 0.0; }
            }

            /// <summary>
            /// Current is the summary VA divided by the group's voltage; a zero or negative voltage
            /// yields 0 A rather than a division error.
            /// </summary>
            private static double CorrenteResumoGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    double vol = TensaoGrupoRapido(g);
                    if (vol <= 0) return 0.0;
                    return PotenciaResumoGrupoRapido(g) / vol;
                }
                catch { return 0.0; }
            }

            /// <summary>
            /// Returns the first group of the least loaded other circuit that passes the same-room
            /// and type filters. It returns null when nothing qualifies or on error.
            /// </summary>
            private static CircuitarGrupoRapido EncontrarCircuitoMenosCarregadoCompativel(List<CircuitarGrupoRapido> grupos, string circuitoAtual, bool iluminacao, bool tomada, bool forca)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0) return null;

                    // Regra visual igual ao Dimensionamento Inteligente:
                    // - iluminação pode agrupar/redistribuir somente com iluminação;
                    // - TUG pode agrupar/redistribuir somente com TUG;
                    // - TUE/força é exclusivo e pode ultrapassar a regra de sugestão por tensão.
                    // Assim, o resumo mostra inclusive quando um circuito foi subdividido porque excedeu o limite por tensão da aba Circuitação Rápida em Grade.

                    // v2.7.0: o destino só pode ser outro circuito do MESMO ambiente.
                    // Ex.: SE 127V / ITH não pode sugerir redistribuição para Escada 2 - T2 127V.
                    string classeCircuitoAtual = string.Empty;
                    try
                    {
                        // Finds the current circuit's room class from the first group whose
                        // normalised key matches; if that lookup throws, the class stays empty.
                        CircuitarGrupoRapido grupoAtual = grupos
                            .Where(delegate(CircuitarGrupoRapido g) { return g != null; })
                            .Where(delegate(CircuitarGrupoRapido g) { return string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), circuitoAtual, StringComparison.OrdinalIgnoreCase); })
                            .FirstOrDefault();
                        classeCircuitoAtual = ClasseAmbienteCircuitoRapido(grupoAtual);
                    }
                    catch { classeCircuitoAtual = string.Empty; }

                    var allowedCircuitsQuery = grupos
                        .Where(delegate(CircuitarGrupoRapido g) { return g != null; })
                        .Where(delegate(CircuitarGrupoRapido g) { return !string.IsNullOrWhiteSpace(g.Circuito); })
                        .Where(delegate(CircuitarGrupoRapido g) { return !string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), circuitoAtual, StringComparison.OrdinalIgnoreCase); })
                        .Where(delegate(CircuitarGrupoRapido g) { return string.IsNullOrWhiteSpace(classeCircuitoAtual) || string.Equals(ClasseAmbienteCircuitoRapido(g), classeCircuitoAtual, StringComparison.OrdinalIgnoreCase); })
                        .Where(delegate(CircuitarGrupoRapido g)
                        {
                            // Type is matched on the combined normalised Tipo, Grupo and Uso text.
                            // The flags are tested in order: lighting, then força, then tomada. A
                            // mixed lighting and outlet circuit is therefore matched as lighting
                            // only. With no flag set, every candidate passes.
                            string tipoNorm = Normalizar((g.Tipo ?? "") + " " + (g.Grupo ?? "") + " " + (g.Uso ?? ""));
                            if (iluminacao) return tipoNorm.Contains("ilumin") || tipoNorm.Contains("comando");
                            if (forca) return tipoNorm.Contains("forca") || tipoNorm.Contains("força");
                            if (tomada) return tipoNorm.Contains("tomada") || tipoNorm.Contains("tug");
                            return true;
                        });

                    // Candidates are grouped by the same key as the summary, and each circuit's
                    // load is the sum of its groups' VA. OrderBy is stable, so on equal loads the
                    // circuit met first in the list wins.
                    var candidato = allowedCircuitsQuery
                        .GroupBy(delegate(CircuitarGrupoRapido g) { return ChaveCircuitoResumoCompletoRapido(g.Circuito); })
                        .Select(delegate(IGrouping<string, CircuitarGrupoRapido> grp)
                        {
                            return new
                            {
                                Circuito = grp.Key,
                                Carga = grp.Sum(delegate(CircuitarGrupoRapido g) { return PotenciaResumoGrupoRapido(g); }),
                                Primeiro = grp.FirstOrDefault()
                            };
                        })
                        .OrderBy(x => x.Carga)
                        .FirstOrDefault();

                    // The caller reads Circuito from this group, so the suggested destination
                    // shows the group's original label rather than the normalised key.
                    return candidato != null ? candidato.Primeiro : null;
                }
                catch { return null; }
            }

        }
        }
    }
}
