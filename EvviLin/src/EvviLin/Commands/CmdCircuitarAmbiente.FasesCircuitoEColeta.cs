/*
 * Pulls circuit numbers out of free text, works out a phase count from a phase label or a voltage,
 * and checks that a circuit entry holds as many consecutive numbers as there are phases, rewriting
 * it as a sorted comma list. ValidarCircuitoSequencialParaFases relies on ExtrairNumerosCircuito
 * for its parsing. GerarDiagnosticoColetaDispositivosCsv writes a semicolon-separated report of
 * the selected spaces and the device candidates, with the result of each space-lookup strategy and
 * why each element did or did not reach the grid items; NomeSpaceIdDiag and
 * ListarConectoresColetaDiag format parts of its rows. Each method catches its own exceptions and
 * falls back to an empty list, 1, true or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
        public partial class CmdCircuitarAmbiente : IExternalCommand
        {
            
/// <summary>
/// Reads each run of consecutive digits as one number and keeps every distinct positive value in
/// first-seen order; any non-digit character is a separator. For example "8, 9-8 e 10" gives [8, 9,
/// 10]. A minus sign is just a separator, so "-3" gives 3.
/// </summary>
private static List<int> ExtrairNumerosCircuito(string texto)
{
    // A null or blank input returns this empty list.
    var numeros = new List<int>();

    try
    {
        if (string.IsNullOrWhiteSpace(texto))
            return numeros;

        // Holds the digit run being built; it is cleared each time a run is closed.
        string atual = string.Empty;

        foreach (char c in texto)
        {
            if (char.IsDigit(c))
            {
                atual += c;
                continue;
            }

            // A non-digit ends the current run, which is parsed only if it holds digits.
            if (!string.IsNullOrWhiteSpace(atual))
            {
                int numero;
                // Zero is dropped, and so is a run too long to fit in an int, because TryParse
                // fails on it.
                if (int.TryParse(atual, out numero) && numero > 0)
                {
                    // Duplicates are skipped, so "8,8" yields only [8], which then fails a
                    // two-phase check on count.
                    if (!numeros.Contains(numero))
                        numeros.Add(numero);
                }

                atual = string.Empty;
            }
        }

        // Flushes the run still open at the end of the text; without this step "8,9" would lose
        // the 9.
        if (!string.IsNullOrWhiteSpace(atual))
        {
            int numero;
            if (int.TryParse(atual, out numero) && numero > 0)
            {
                if (!numeros.Contains(numero))
                    numeros.Add(numero);
            }
        }
    }
    catch
    {
        // silencioso
    }

    return numeros;
}
            /// <summary>
            /// A non-blank phase text takes priority and is resolved by InferirNumeroFasesEntrada,
            /// with the result clamped to 1..3. Only when no text is given is the voltage used. Any
            /// exception yields 1.
            /// </summary>
            private static int InferirNumeroFasesCircuito(string faseTexto, double tensao)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(faseTexto))
                    {
                        int n = InferirNumeroFasesEntrada(faseTexto);
                        if (n < 1) n = 1;
                        if (n > 3) n = 3;
                        return n;
                    }

                    // Voltage thresholds: 380 gives 3, 220 gives 2, and 127, 0 or a negative value
                    // gives 1.
                    if (tensao >= 330.0) return 3;
                    if (tensao >= 190.0) return 2;
                    return 1;
                }
                catch
                {
                    return 1;
                }
            }

            /// <summary>
            /// Returns true when the circuit text is acceptable for the phase count. A blank
            /// circuit is accepted unchanged. Otherwise the count of distinct numbers must equal
            /// the phases and the sorted numbers must be consecutive. On success the output is
            /// normalised, e.g. "10 9 8" with 3 phases becomes "8,9,10". An exception also returns
            /// true.
            /// </summary>
            private static bool ValidarCircuitoSequencialParaFases(string circuito, int numeroFases, out string circuitoNormalizado, out string mensagemErro)
            {
                // The defaults are the input (or empty for null) and no message, so the early
                // blank return and the exception path hand back the text unchanged.
                circuitoNormalizado = circuito ?? string.Empty;
                mensagemErro = string.Empty;

                try
                {
                    // Uses the same 1..3 range as InferirNumeroFasesCircuito, so 0 phases is
                    // checked as 1.
                    if (numeroFases < 1) numeroFases = 1;
                    if (numeroFases > 3) numeroFases = 3;

                    if (string.IsNullOrWhiteSpace(circuito))
                        return true;

                    List<int> nums = ExtrairNumerosCircuito(circuito);

                    // Example: "8,10" with 3 phases gives two numbers instead of three and is
                    // rejected here with a phase-specific hint.
                    if (nums.Count != numeroFases)
                    {
                        mensagemErro =
                            "Número de circuito incompatível com o número de fases." +
                            "\n\nFases: " + numeroFases.ToString(CultureInfo.InvariantCulture) +
                            "\nCircuito informado: " + circuito +
                            "\n\n" +
                            (numeroFases == 1 ? "Para 1 fase, informe apenas 1 número. Exemplo: 8" :
                            numeroFases == 2 ? "Para 2 fases, informe 2 números sequenciais. Exemplo: 8,9" :
                            "Para 3 fases, informe 3 números sequenciais. Exemplo: 8,9,10");

                        return false;
                    }

                    // Sorting makes the entry order irrelevant, so "9,8" passes as well as "8,9".
                    nums.Sort();

                    for (int i = 1; i < nums.Count; i++)
                    {
                        // Example: "8,10" with 2 phases fails because 10 is not 8+1, and the
                        // message suggests "8,9" built from the smallest number.
                        if (nums[i] != nums[i - 1] + 1)
                        {
                            mensagemErro =
                                "Os números do circuito precisam ser sequenciais." +
                                "\n\nCircuito informado: " + circuito +
                                "\nFases: " + numeroFases.ToString(CultureInfo.InvariantCulture) +
                                "\n\nExemplo correto: " + nums[0].ToString(CultureInfo.InvariantCulture) + "," + (nums[0] + 1).ToString(CultureInfo.InvariantCulture) +
                                (numeroFases == 3 ? "," + (nums[0] + 2).ToString(CultureInfo.InvariantCulture) : string.Empty);

                            return false;
                        }
                    }

                    // The normalised form has no spaces and is in ascending order, whatever
                    // separators the user typed.
                    circuitoNormalizado = string.Join(",", nums.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
                    return true;
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Returns the path of the written CSV, or an empty string when the document is null or
            /// anything outside the per-row handlers fails. The file has three sections (summary,
            /// selected spaces, candidates), and every candidate row compares the space-lookup
            /// strategies with the items in itensColetados.
            /// </summary>
            private static string GerarDiagnosticoColetaDispositivosCsv(Document doc, View view, List<Space> spacesSelecionados, Element qdcSelecionado, string qdcNome, List<CircuitarDispositivoItem> itensColetados)
            {
                try
                {
                    if (doc == null) return string.Empty;

                    string pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // Falls back to My Documents when no usable desktop folder exists.
                    if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                    // The timestamp has a resolution of one second, so two runs in the same second
                    // write to the same path and the second one overwrites the first.
                    string caminho = Path.Combine(pasta, "BELRAVEL_Circuitar_COLETA_DIAG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
                    // Null entries are removed so that the loops and lookups below never see a
                    // null space.
                    List<Space> selecionados = spacesSelecionados != null ? spacesSelecionados.Where(x => x != null).ToList() : new List<Space>();

                    List<Space> todos = new List<Space>();
                    // Every space in the model, not just the selected ones; spModel uses it to
                    // tell "outside the selection" apart from "in no space at all". If collection
                    // fails, the list stays empty.
                    try { todos = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType().Cast<Space>().Where(x => x != null).ToList(); } catch { }

                    List<Element> candidatos = ColetarCandidatosDispositivosDiagnostico(doc);
                    StringBuilder csv = new StringBuilder();

                    // Key/value summary: document, view, panel, counts of selected spaces,
                    // candidates and generated grid items.
                    csv.AppendLine("RESUMO");
                    csv.AppendLine("Campo;Valor");
                    csv.AppendLine("Documento;" + CsvDiag(doc.Title));
                    csv.AppendLine("Vista;" + CsvDiag(view != null ? view.Name : string.Empty));
                    csv.AppendLine("QDC;" + CsvDiag(qdcNome));
                    csv.AppendLine("QDC_Id;" + CsvDiag(qdcSelecionado != null ? BelravelIdInt(qdcSelecionado.Id).ToString(CultureInfo.InvariantCulture) : string.Empty));
                    csv.AppendLine("Spaces_selecionados;" + selecionados.Count.ToString(CultureInfo.InvariantCulture));
                    csv.AppendLine("Candidatos_nas_4_categorias;" + candidatos.Count.ToString(CultureInfo.InvariantCulture));
                    csv.AppendLine("Itens_gerados_na_grade;" + ((itensColetados != null) ? itensColetados.Count : 0).ToString(CultureInfo.InvariantCulture));
                    csv.AppendLine();

                    csv.AppendLine("SPACES_SELECIONADOS");
                    csv.AppendLine("SpaceId;Nome;Nivel;Elevation_m;BB_MinX_m;BB_MaxX_m;BB_MinY_m;BB_MaxY_m;BB_MinZ_m;BB_MaxZ_m");
                    // A space that throws while its row is built is skipped silently, with no
                    // error row.
                    foreach (Space spd in selecionados)
                    {
                        try
                        {
                            BoundingBoxXYZ bb = null;
                            try { bb = spd.get_BoundingBox(view); } catch { bb = null; }
                            // Tries the view-specific bounding box first and falls back to the
                            // model box; if both are null, the six extent columns stay empty.
                            if (bb == null) { try { bb = spd.get_BoundingBox(null); } catch { bb = null; } }
                            // Elevation and box extents are converted from Revit internal units to
                            // meters before formatting.
                            csv.AppendLine(string.Join(";", new[] { BelravelIdInt(spd.Id).ToString(CultureInfo.InvariantCulture), CsvDiag(ObterNomeSpace(spd)), CsvDiag(ObterNivelNomeElementoDiag(spd)), NumeroDiag(UnitUtils.ConvertFromInternalUnits(ObterElevationSpace(spd), UnitTypeId.Meters)), bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.X, UnitTypeId.Meters)) : "", bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.X, UnitTypeId.Meters)) : "", bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.Y, UnitTypeId.Meters)) : "", bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.Y, UnitTypeId.Meters)) : "", bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.Z, UnitTypeId.Meters)) : "", bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.Z, UnitTypeId.Meters)) : "" }));
                        }
                        catch { }
                    }
                    csv.AppendLine();

                    csv.AppendLine("CANDIDATOS_COLETA");
                    // The column order here must match the value array written for each candidate
                    // below, or the columns shift.
                    csv.AppendLine("ElementId;NaGrade;MotivoFinal;Categoria;CategoryId;Nome;FamiliaTipo;LevelId;LevelNome;HostId;SuperId;SubIds;X_m;Y_m;Z_m;SpaceNativoSel;SpacePontoSel;SpaceBBoxSel;SpaceSubSel;SpaceFinalSel;SpaceFinalModelo;InternoNaoListavel;EhQDC;TextoEhInterruptor;TextoEhTomada;TextoEhLuminaria;PolosBIP_Inst;PolosBIP_Tipo;PolosResolvidos;TensaoLida;CircuitoNativo;PainelNativo;IdComando;Conectores;ItensGeradosNaGrade;ParametrosChave");

                    foreach (Element el in candidatos)
                    {
                        try
                        {
                            if (el == null) continue;
                            int eid = BelravelIdInt(el.Id);
                            string categoria = ObterCategoriaLegivel(el);
                            string fam = ObterFamiliaTipo(el);
                            string txt = Normalizar((categoria ?? string.Empty) + " " + (fam ?? string.Empty) + " " + (el.Name ?? string.Empty));
                            XYZ pt = ObterPontoElemento(el);

                            // Each space is found by a different strategy, and each lookup has its
                            // own try, so one failing strategy only blanks its own column.
                            Space spNativo = null, spPoint = null, spBBox = null, spSub = null, spFinal = null, spModel = null;

                            try { spNativo = ObterSpaceNativoDoElemento(selecionados, el); } catch { }
                            try { spPoint = EncontrarSpaceDoPonto(selecionados, pt); } catch { }
                            // Takes the first internal point of the element that falls inside a
                            // selected space.
                            try { foreach (XYZ pi in ObterPontosInternosDoElemento(el)) { Space sp = EncontrarSpaceDoPonto(selecionados, pi); if (sp != null) { spBBox = sp; break; } } } catch { }
                            try { spSub = EncontrarSpacePelosSubcomponentesDoElemento(selecionados, el); } catch { }
                            try { spFinal = EncontrarSpaceDoElemento(selecionados, el); } catch { }
                            try { spModel = EncontrarSpaceDoElemento(todos, el); } catch { }

                            bool internoNao = false, ehQdc = false;
                            try { internoNao = DispositivoInternoNaoListavel(el); } catch { }
                            try { ehQdc = IsQdcOuPainel(el); } catch { }

                            List<CircuitarDispositivoItem> porDevice = new List<CircuitarDispositivoItem>();
                            // An element counts as in the grid if any item names it either as its
                            // own element or as its principal element.
                            if (itensColetados != null) porDevice = itensColetados.Where(i => i != null && (i.ElementIdInt == eid || i.ElementoPrincipalIdInt == eid)).ToList();
                            bool entrou = porDevice.Count > 0;

                            // The checks go in priority order: in the grid, in a space the user
                            // did not select, in no space, internal, panel, and otherwise rejected
                            // by a later filter even though a space was found.
                            string motivo;
                            if (entrou) motivo = "ENTROU_NA_GRADE";
                            else if (spFinal == null && spModel != null) motivo = "REJEITADO_FORA_DOS_SPACES_SELECIONADOS__MODELO=" + ObterNomeSpace(spModel);
                            else if (spFinal == null) motivo = "REJEITADO_SPACE_NAO_DETECTADO";
                            else if (internoNao) motivo = "REJEITADO_DISPOSITIVO_INTERNO_NAO_LISTAVEL";
                            else if (ehQdc) motivo = "REJEITADO_QDC_OU_PAINEL";
                            else motivo = "REJEITADO_APOS_FILTROS__SPACE_FOI_DETECTADO";

                            FamilyInstance fi = el as FamilyInstance;
                            string hostId = string.Empty, superId = string.Empty, subIds = string.Empty;
                            if (fi != null)
                            {
                                try { if (fi.Host != null) hostId = BelravelIdInt(fi.Host.Id).ToString(CultureInfo.InvariantCulture); } catch { }
                                try { if (fi.SuperComponent != null) superId = BelravelIdInt(fi.SuperComponent.Id).ToString(CultureInfo.InvariantCulture); } catch { }
                                // Subcomponent ids are joined with "|" because ";" is the column
                                // separator.
                                try { ICollection<ElementId> subIdsDiag = fi.GetSubComponentIds(); if (subIdsDiag != null) subIds = string.Join("|", subIdsDiag.Select(x => BelravelIdInt(x).ToString(CultureInfo.InvariantCulture)).ToArray()); } catch { }
                            }

                            int polosInst = 0, polosTipo = 0;
                            try { polosInst = LerInteiroParametroNativoPolos(el.get_Parameter(BuiltInParameter.ELEC_POLECONFIG_PARAM)); } catch { }
                            // The pole configuration is read again from the element type, so the
                            // instance value and the type value can be compared side by side.
                            try { ElementId typeIdDiag = el.GetTypeId(); Element tipoDiag = (typeIdDiag != null && typeIdDiag != ElementId.InvalidElementId) ? doc.GetElement(typeIdDiag) : null; if (tipoDiag != null) polosTipo = LerInteiroParametroNativoPolos(tipoDiag.get_Parameter(BuiltInParameter.ELEC_POLECONFIG_PARAM)); } catch { }

                            // Summarises every grid item tied to this element, with items
                            // separated by " || ".
                            string itensTxt = string.Join(" || ", porDevice.Select(i => "ID=" + i.ElementIdInt.ToString(CultureInfo.InvariantCulture) + ",Principal=" + i.ElementoPrincipalIdInt.ToString(CultureInfo.InvariantCulture) + ",Cat=" + i.Categoria + ",Func=" + i.FuncaoCircuito + ",C=" + i.Circuito + ",F=" + i.Fase + ",IDCmd=" + i.IdComando).ToArray());

                            // The three keyword flags search the normalised text of category,
                            // family/type and name, so they only reflect text matches and not the
                            // element's real function.
                            csv.AppendLine(string.Join(";", new[] { eid.ToString(CultureInfo.InvariantCulture), entrou ? "SIM" : "NAO", CsvDiag(motivo), CsvDiag(categoria), CsvDiag(el.Category != null ? BelravelIdInt(el.Category.Id).ToString(CultureInfo.InvariantCulture) : string.Empty), CsvDiag(el.Name ?? string.Empty), CsvDiag(fam), CsvDiag(ObterNivelIdElementoDiag(el)), CsvDiag(ObterNivelNomeElementoDiag(el)), CsvDiag(hostId), CsvDiag(superId), CsvDiag(subIds), PontoCoordDiag(pt, 0), PontoCoordDiag(pt, 1), PontoCoordDiag(pt, 2), CsvDiag(NomeSpaceIdDiag(spNativo)), CsvDiag(NomeSpaceIdDiag(spPoint)), CsvDiag(NomeSpaceIdDiag(spBBox)), CsvDiag(NomeSpaceIdDiag(spSub)), CsvDiag(NomeSpaceIdDiag(spFinal)), CsvDiag(NomeSpaceIdDiag(spModel)), internoNao ? "SIM" : "NAO", ehQdc ? "SIM" : "NAO", (txt.Contains("interruptor") || txt.Contains("switch") || txt.Contains("tecla")) ? "SIM" : "NAO", (txt.Contains("tomada") || txt.Contains("outlet") || txt.Contains("socket") || txt.Contains("receptacle")) ? "SIM" : "NAO", (txt.Contains("lumin") || txt.Contains("lighting fixture")) ? "SIM" : "NAO", polosInst.ToString(CultureInfo.InvariantCulture), polosTipo.ToString(CultureInfo.InvariantCulture), ObterNumeroPolosNativoInterruptor(el).ToString(CultureInfo.InvariantCulture), NumeroDiag(LerParametroNumeroOuTexto(el, new[] { "Tensão", "Tensao", "Voltage", "Volts", "V" })), CsvDiag(LerParametroTexto(el, new[] { "Número do Circuito", "Numero do Circuito", "Circuit Number" })), CsvDiag(LerParametroTexto(el, new[] { "Painel", "Panel", "Panel Name" })), CsvDiag(LerIdComando(el)), CsvDiag(ListarConectoresColetaDiag(el)), CsvDiag(itensTxt), CsvDiag(ListarParametrosChaveDiagnostico(el)) }));
                        }
                        catch (Exception exrow) { csv.AppendLine("ERRO;;;;" + CsvDiag(exrow.GetType().FullName + ": " + exrow.Message)); }
                    }

                    // UTF8Encoding(true) writes a byte-order mark so that spreadsheet programs
                    // detect the encoding of the accented text.
                    File.WriteAllText(caminho, csv.ToString(), new UTF8Encoding(true));
                    return caminho;
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Formats a space as "Name [id]" for the CSV; null or any failure gives an empty
            /// string.
            /// </summary>
            private static string NomeSpaceIdDiag(Space sp)
            {
                try
                {
                    if (sp == null) return string.Empty;
                    return ObterNomeSpace(sp) + " [" + BelravelIdInt(sp.Id).ToString(CultureInfo.InvariantCulture) + "]";
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Describes the MEP connectors of a family instance: a 1-based position, domain,
            /// connector type, electrical system type, connection flag, system class and name, and
            /// origin. Any element other than a family instance with a connector manager gives an
            /// empty string.
            /// </summary>
            private static string ListarConectoresColetaDiag(Element e)
            {
                try
                {
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return string.Empty;

                    ConnectorSet connectorsDiag = null;
                    try { connectorsDiag = fi.MEPModel.ConnectorManager.Connectors; } catch { connectorsDiag = null; }
                    if (connectorsDiag == null) return string.Empty;

                    List<string> itens = new List<string>();
                    int idConn = 0;
                    foreach (Connector conn in connectorsDiag)
                    {
                        // The counter is incremented before the try, so the numbers keep matching
                        // the enumeration position even when a connector is skipped.
                        idConn++;
                        try
                        {
                            string elec = string.Empty;
                            // Read in its own try so that a connector where this property throws
                            // still gets listed, with an empty value.
                            try { elec = conn.ElectricalSystemType.ToString(); } catch { }
                            string sys = string.Empty;
                            try { if (conn.MEPSystem != null) sys = conn.MEPSystem.GetType().Name + ":" + (conn.MEPSystem.Name ?? string.Empty); } catch { }
                            string origem = string.Empty;
                            try { XYZ o = conn.Origin; if (o != null) origem = PontoCoordDiag(o, 0) + "," + PontoCoordDiag(o, 1) + "," + PontoCoordDiag(o, 2); } catch { }
                            itens.Add(idConn.ToString(CultureInfo.InvariantCulture) + "[Dom=" + conn.Domain.ToString() + ",Tipo=" + conn.ConnectorType.ToString() + ",Elec=" + elec + ",Conn=" + conn.IsConnected.ToString() + ",Sys=" + sys + ",XYZ=" + origem + "]");
                        }
                        catch { }
                    }
                    // Connectors are joined with " || ", matching the grid-item summary format.
                    return string.Join(" || ", itens);
                }
                catch { return string.Empty; }
            }
}
}
