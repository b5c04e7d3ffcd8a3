/*
 * Builds the Revit schedules that list wiring records, then styles them. CriarSchedules reads the
 * option flags, picks which tables to create and hands each one a column list. CriarSchedule
 * creates an itemized Generic Models schedule for each table, adds the columns through a
 * name-to-field map from MontarMapaCamposSchedulaveis and hides helper columns. It then sets
 * sorting and grouping and adds equality filters on table type, record type and the selected QDC.
 * Styling runs last: it reads the schedule's table sections and sets cell colors, boldness and
 * alignment through reflection, skipping members that are not found. Nearly every step has its own
 * try/catch, so a failing step is skipped silently and the others go on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;

using AutoWpfButton = System.Windows.Controls.Button;
using NetColor = System.Drawing.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        // --------------------------------------------------------------------
        // Schedule tables
        // --------------------------------------------------------------------
        // Regras:
        // - Usa sempre o QDC selecionado no formulario como filtro das tabelas.
        // - Usa valores numericos do Fiacao Eletrica para permitir soma, ordenacao e totais.
        private static Autodesk.Revit.DB.Solid CriarSolidoMinimoTabelaFiacao(int index)
        {
            // Returns a tiny cube of side s placed on a 100 by 100 grid chosen by index, or null
            // if geometry creation throws. Grid cells are 2s apart and each cube is s wide, so
            // neighbouring indexes do not overlap. For example, index 123 gives ox = 23 * 0.006 =
            // 0.138 and oy = 1 * 0.006 = 0.006. Index 10123 lands on the same spot, because both
            // offsets wrap at 100.
            try
            {
                double s = 0.003; // aprox. 0,9 mm
                double ox = (index % 100) * s * 2.0;
                double oy = ((index / 100) % 100) * s * 2.0;
                Autodesk.Revit.DB.XYZ p1 = new Autodesk.Revit.DB.XYZ(ox, oy, 0);
                Autodesk.Revit.DB.XYZ p2 = new Autodesk.Revit.DB.XYZ(ox + s, oy, 0);
                Autodesk.Revit.DB.XYZ p3 = new Autodesk.Revit.DB.XYZ(ox + s, oy + s, 0);
                Autodesk.Revit.DB.XYZ p4 = new Autodesk.Revit.DB.XYZ(ox, oy + s, 0);
                Autodesk.Revit.DB.CurveLoop loop = new Autodesk.Revit.DB.CurveLoop();
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(p1, p2));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(p2, p3));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(p3, p4));
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(p4, p1));
                // The square loop lies in the XY plane and is extruded along Z by s, so the solid
                // is a cube of side s.
                return Autodesk.Revit.DB.GeometryCreationUtilities.CreateExtrusionGeometry(new List<Autodesk.Revit.DB.CurveLoop> { loop }, Autodesk.Revit.DB.XYZ.BasisZ, s);
            }
            catch { return null; }
        }


        /// <summary>
        /// Creates one schedule per enabled option flag. The flags are independent, so any
        /// combination is allowed, including none. Each call passes a table type string.
        /// CriarSchedule compares that string by name to decide hidden columns, sorting and
        /// styling. It also uses it as the filter value on BELRAVEL_Tabela_Tipo, so rows appear
        /// only for elements whose BELRAVEL_Tabela_Tipo equals that exact string.
        /// </summary>
        private static void CriarSchedules(Autodesk.Revit.DB.Document doc, TabelaFiacaoOpcoes opcoes)
        {
            if (opcoes == null) return;

            // Tabelas por circuito/cabos nao tem uma categoria nativa com parametros de circuitoeletrico/BELRAVEL_*.
            // Por isso criamos essas tabelas com base na tabela "Dados Genericos", que e a categoria exigida pelo Revit para receber os BELRAVEL_*.
            Autodesk.Revit.DB.Category baseCategoriaTabela = doc.Settings.Categories.get_Item(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
            // Without the Generic Models category there is nothing to build the schedules on, so
            // no table is created.
            if (baseCategoriaTabela == null) return;

            if (opcoes.GerarDetalhada)
            {
                // Columns are listed in display order. The first argument is the parameter name
                // looked up in the schedulable field map; the second is the column heading.
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_DETALHADA, opcoes), opcoes, "Detalhada", new CampoSchedule[]
                {
                    Campo("BELRAVEL_QDC","QDC"),
                    Campo("BELRAVEL_Ambiente","Ambiente"),
                    Campo("BELRAVEL_Circuito","Circuito"),
                    Campo("BELRAVEL_Condutor","Condutor"),
                    Campo("BELRAVEL_Secao_mm2","Seção (mm²)"),
                    Campo("BELRAVEL_Qtd_Condutores","Cond."),
                    Campo("BELRAVEL_Eletroduto_Id","Eletroduto Id"),
                    Campo("BELRAVEL_Eletroduto_m_Num","Eletroduto (m)"),
                    Campo("BELRAVEL_Liquido_m_Num","Líquido (m)")
                });
            }

            if (opcoes.GerarPorCircuito)
            {
                // BELRAVEL_Ambiente_Titulo is listed so it can be used as a grouping level;
                // CriarSchedule hides it as a column for this table type.
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_POR_CIRCUITO, opcoes), opcoes, "Por Circuito", new CampoSchedule[]
                {
                    Campo("BELRAVEL_QDC","QDC"),
                    Campo("BELRAVEL_Ambiente_Titulo","Circuito Título"),
                    Campo("BELRAVEL_Circuito","Circuito"),
                    Campo("BELRAVEL_Item","Descrição"),
                    Campo("BELRAVEL_Condutor","Condutor"),
                    Campo("BELRAVEL_Secao_mm2","Seção (mm²)"),
                    Campo("BELRAVEL_Qtd_Condutores","Cond."),
                    Campo("BELRAVEL_Liquido_m_Num","Líquido (m)"),
                    Campo("BELRAVEL_Sobra_Percentual","Sobra (%)"),
                    Campo("BELRAVEL_Final_m_Num","Final (m)")
                });
            }

            if (opcoes.GerarCabosPorAmbiente)
            {
                // BELRAVEL_Ambiente_Titulo and BELRAVEL_Origem are requested as columns but are
                // hidden afterwards for this type. BELRAVEL_Ordem is added separately by
                // CriarSchedule as a hidden sort field.
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_CABOS_AMBIENTE, opcoes), opcoes, "Quantidades Por Ambiente", new CampoSchedule[]
                {
                    Campo("BELRAVEL_QDC","QDC"),
                    Campo("BELRAVEL_Ambiente_Titulo","Circuito Título"),
                    Campo("BELRAVEL_Circuito","Circuito"),
                    Campo("BELRAVEL_Item","Descrição"),
                    Campo("BELRAVEL_Secao_mm2","Seção (mm²)"),
                    Campo("BELRAVEL_Condutor","Condutor / Total da Seção Transversal"),
                    Campo("BELRAVEL_Cor","Cor"),
                    Campo("BELRAVEL_Qtd_Condutores","Cond."),
                    Campo("BELRAVEL_Liquido_m_Num","Líquido (m)"),
                    Campo("BELRAVEL_Sobra_Percentual","Sobra (%)"),
                    Campo("BELRAVEL_Final_m_Num","Final (m)"),
                    Campo("BELRAVEL_Origem","Tipo Linha")
                });
            }

            // The cable tables have no QDC column, so CriarSchedule adds a QDC field to them for
            // the QDC filter to use.
            if (opcoes.GerarListaCabos)
            {
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_LISTA_CABOS, opcoes), opcoes, "Lista De Cabos", new CampoSchedule[]
                {
                    Campo("BELRAVEL_Tipo_Cabo","Tipo De Cabo"),
                    Campo("BELRAVEL_Condutor","Condutor"),
                    Campo("BELRAVEL_Cor","Cor"),
                    Campo("BELRAVEL_Secao_mm2","Seção (mm²)"),
                    Campo("BELRAVEL_Liquido_m_Num","Líquido (m)"),
                    Campo("BELRAVEL_Sobra_Percentual","Sobra (%)"),
                    Campo("BELRAVEL_Final_m_Num","Final (m)")
                });
            }

            // Uses the same sort levels as Lista De Cabos but has no Sobra (%) column.
            if (opcoes.GerarResumoCabos)
            {
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_CABOS, opcoes), opcoes, "Resumo De Cabos", new CampoSchedule[]
                {
                    Campo("BELRAVEL_Tipo_Cabo","Tipo De Cabo"),
                    Campo("BELRAVEL_Condutor","Condutor"),
                    Campo("BELRAVEL_Cor","Cor"),
                    Campo("BELRAVEL_Secao_mm2","Seção (mm²)"),
                    Campo("BELRAVEL_Liquido_m_Num","Líquido (m)"),
                    Campo("BELRAVEL_Final_m_Num","Final (m)")
                });
            }

            if (opcoes.GerarResumoFiacao)
            {
                // BELRAVEL_Bloco is hidden after creation and serves as the grouping key, with a
                // header row per block.
                CriarSchedule(doc, baseCategoriaTabela.Id, NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_FIACAO, opcoes), opcoes, "Resumo De Fiação", new CampoSchedule[]
                {
                    Campo("BELRAVEL_Bloco","Bloco"),
                    Campo("BELRAVEL_Item","Item"),
                    Campo("BELRAVEL_Valor","Valor")
                });
            }
        }

        private static CampoSchedule Campo(string parametro, string titulo)
        {
            return new CampoSchedule { Parametro = parametro, Titulo = titulo };
        }

        /// <summary>
        /// Builds one schedule, and the order of steps matters. Fields must be added before the
        /// hide, width and sort steps, because those look fields up in camposCriados. Styling runs
        /// last because it reads the rows and columns the finished definition produces. Any
        /// exception ends the method silently, and steps already done are not undone here.
        /// </summary>
        private static void CriarSchedule(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId categoriaId, string nome, TabelaFiacaoOpcoes opcoes, string tipoTabela, CampoSchedule[] campos)
        {
            try
            {
                Autodesk.Revit.DB.ViewSchedule vs = Autodesk.Revit.DB.ViewSchedule.CreateSchedule(doc, categoriaId);
                vs.Name = nome;
                Autodesk.Revit.DB.ScheduleDefinition def = vs.Definition;
                // Itemized mode gives each element its own row instead of merging identical rows
                // into one row with a count.
                def.IsItemized = true;

                // The map keys are case-insensitive and include both the displayed field name and
                // the parameter element's name.
                Dictionary<string, Autodesk.Revit.DB.SchedulableField> mapa = MontarMapaCamposSchedulaveis(def, doc);
                Dictionary<string, Autodesk.Revit.DB.ScheduleField> camposCriados = new Dictionary<string, Autodesk.Revit.DB.ScheduleField>(StringComparer.OrdinalIgnoreCase);

                foreach (CampoSchedule campo in campos)
                {
                    Autodesk.Revit.DB.ScheduleField sf = AdicionarCampo(def, mapa, campo.Parametro, campo.Titulo, doc);
                    // camposCriados keeps only the first field created for a parameter name. A
                    // null sf means the parameter was not found, and that column is simply absent.
                    if (sf != null && !camposCriados.ContainsKey(campo.Parametro)) camposCriados.Add(campo.Parametro, sf);
                }

                // Tabela "por circuito" organiza a apresentacao por BELRAVEL_Ambiente_Titulo, que fica oculto como coluna.
                if (string.Equals(tipoTabela, "Por Circuito", StringComparison.OrdinalIgnoreCase))
                {
                    Autodesk.Revit.DB.ScheduleField sfTituloCircuito;
                    // TryGetValue leaves the field null when it was never created, so the hide
                    // step is skipped instead of failing.
                    if (camposCriados.TryGetValue("BELRAVEL_Ambiente_Titulo", out sfTituloCircuito) && sfTituloCircuito != null)
                        sfTituloCircuito.IsHidden = true;
                }

                // Tabela "Quantidades Por Ambiente": importa os parâmetros de apoio de forma OCULTA.
                if (string.Equals(tipoTabela, "Quantidades Por Ambiente", StringComparison.OrdinalIgnoreCase))
                {
                    // Ordem: oculta para manter a ordenacao logica dos circuitos, mas sem aparecer como coluna.
                    Autodesk.Revit.DB.ScheduleField sfOrdem = AdicionarCampo(def, mapa, "BELRAVEL_Ordem", "Ordem", doc);
                    if (sfOrdem != null)
                    {
                        // A hidden field still takes part in sorting, grouping and filtering; only
                        // its column display is suppressed.
                        sfOrdem.IsHidden = true;
                        if (!camposCriados.ContainsKey("BELRAVEL_Ordem"))
                            camposCriados.Add("BELRAVEL_Ordem", sfOrdem);
                    }

                    // BELRAVEL_Ambiente_Titulo: oculto. Continua sendo usado para ordenar e agrupar.
                    Autodesk.Revit.DB.ScheduleField sfTituloAmbiente;
                    if (camposCriados.TryGetValue("BELRAVEL_Ambiente_Titulo", out sfTituloAmbiente) && sfTituloAmbiente != null)
                        sfTituloAmbiente.IsHidden = true;

                    // BELRAVEL_Origem: oculto para nao aparecer como coluna.
                    Autodesk.Revit.DB.ScheduleField sfOrigem;
                    if (camposCriados.TryGetValue("BELRAVEL_Origem", out sfOrigem) && sfOrigem != null)
                        sfOrigem.IsHidden = true;
                }

                // Bloco stays in the definition for grouping but is hidden, so Item and Valor are
                // the visible data columns.
                if (string.Equals(tipoTabela, "Resumo De Fiação", StringComparison.OrdinalIgnoreCase))
                {
                    Autodesk.Revit.DB.ScheduleField sfBloco;
                    if (camposCriados.TryGetValue("BELRAVEL_Bloco", out sfBloco) && sfBloco != null)
                        sfBloco.IsHidden = true;
                    AjustarLarguraResumoFiacao(camposCriados);
                }

                if (string.Equals(tipoTabela, "Quantidades Por Ambiente", StringComparison.OrdinalIgnoreCase))
                {
                    AjustarLarguraQuantidadesPorAmbienteLimpa(camposCriados);
                }

                // Both cable tables share one width routine.
                if (string.Equals(tipoTabela, "Lista De Cabos", StringComparison.OrdinalIgnoreCase) || string.Equals(tipoTabela, "Resumo De Cabos", StringComparison.OrdinalIgnoreCase))
                    AjustarLarguraTabelasDeCabos(camposCriados);

                AplicarCorpoVerdeClaroNosCampos(camposCriados);

                // Sort and group levels are added only after every column exists, because AddSort
                // skips any parameter missing from camposCriados.
                AplicarOrdenacaoEAgrupamento(def, tipoTabela, camposCriados);

                // Campo de controle para distinguir as tabelas criadas pela BELRAVEL.
                Autodesk.Revit.DB.ScheduleField sfTabelaTipo = AdicionarCampo(def, mapa, "BELRAVEL_Tabela_Tipo", "Tipo", doc);
                if (sfTabelaTipo != null)
                {
                    sfTabelaTipo.IsHidden = true;
                    // The filter compares this hidden field with the table type string itself, so
                    // a row shows only when its BELRAVEL_Tabela_Tipo equals, for example, "Por
                    // Circuito". If the field is not found, no type filter is added.
                    def.AddFilter(new Autodesk.Revit.DB.ScheduleFilter(sfTabelaTipo.FieldId, Autodesk.Revit.DB.ScheduleFilterType.Equal, tipoTabela));
                }

                // Registro da linha BELRAVEL. Importante: o schedule nao pode misturar registros de peraltas/simbolos/tomadas etc.
                // com registros reais de fiacao. Caso contrario, peraltas apareceriam como "Circuito = 0".
                Autodesk.Revit.DB.ScheduleField sfRegistroTipo = AdicionarCampo(def, mapa, "BELRAVEL_Registro_Tipo", "Registro", doc);
                if (sfRegistroTipo != null)
                {
                    sfRegistroTipo.IsHidden = true;
                    // The expected value comes from BELRAVEL_REGISTRO_TIPO_VALOR. If the field is
                    // missing, this filter is not added.
                    def.AddFilter(new Autodesk.Revit.DB.ScheduleFilter(sfRegistroTipo.FieldId, Autodesk.Revit.DB.ScheduleFilterType.Equal, BELRAVEL_REGISTRO_TIPO_VALOR));
                }

                // Filtro fixo por QDC selecionado.
                // Todas as tabelas BELRAVEL sao filtradas pelo QDC escolhido na importacao.
                Autodesk.Revit.DB.ScheduleField sfQdc = null;
                // Records whether QDC was one of the requested columns. A QDC field added only for
                // filtering can then be hidden without hiding a column the table asked for.
                bool qdcAparecendoNaTabela = false;

                try
                {
                    // The lookup is wrapped, so a failure leaves sfQdc null and the code falls
                    // through to adding the field.
                    if (camposCriados != null && camposCriados.TryGetValue("BELRAVEL_QDC", out sfQdc) && sfQdc != null)
                        qdcAparecendoNaTabela = true;
                }
                catch { }

                // Se a tabela nao tem o campo BELRAVEL_QDC, ele e adicionado para que o filtro abaixo funcione.
                // Se o QDC for exibido como coluna, seu campo continua visível.
                if (sfQdc == null)
                    sfQdc = AdicionarCampo(def, mapa, "BELRAVEL_QDC", "QDC", doc);

                // The QDC filter is added only when a QDC was chosen; a blank choice leaves the
                // table without a QDC filter.
                if (sfQdc != null && opcoes != null && !string.IsNullOrWhiteSpace(opcoes.QdcSelecionado))
                {
                    // A QDC field that was not among the requested columns is hidden, so filtering
                    // adds no visible column.
                    if (!qdcAparecendoNaTabela)
                        sfQdc.IsHidden = true;

                    // The filter value is the normalized form of the selected QDC, so a row
                    // matches only when its stored QDC equals what NormalizarQdc returns.
                    def.AddFilter(new Autodesk.Revit.DB.ScheduleFilter(sfQdc.FieldId, Autodesk.Revit.DB.ScheduleFilterType.Equal, NormalizarQdc(opcoes.QdcSelecionado)));
                }

                // Styling runs after all fields and filters are in place, since it reads the table
                // sections the definition now produces.
                AplicarEstiloVisualSchedule(vs, tipoTabela);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds sort and group levels by table type. The order of the AddSort calls is the sort
        /// priority: Detalhada sorts by QDC, then Ambiente, then circuit, conduit, section and
        /// conductor. The header and blankLine flags turn a level into a visible group with a title
        /// row and a spacing row. A table type not listed here gets no sort levels.
        /// </summary>
        private static void AplicarOrdenacaoEAgrupamento(Autodesk.Revit.DB.ScheduleDefinition def, string tipoTabela, Dictionary<string, Autodesk.Revit.DB.ScheduleField> campos)
        {
            try
            {
                if (def == null || campos == null) return;

                if (string.Equals(tipoTabela, "Detalhada", StringComparison.OrdinalIgnoreCase))
                {
                    AddSort(def, campos, "BELRAVEL_QDC", true, true);
                    AddSort(def, campos, "BELRAVEL_Ambiente", true, true);
                    AddSort(def, campos, "BELRAVEL_Circuito", false, false);
                    AddSort(def, campos, "BELRAVEL_Eletroduto_Id", false, false);
                    AddSort(def, campos, "BELRAVEL_Secao_mm2", false, false);
                    AddSort(def, campos, "BELRAVEL_Condutor", false, false);
                }
                else if (string.Equals(tipoTabela, "Por Circuito", StringComparison.OrdinalIgnoreCase))
                {
                    AddSort(def, campos, "BELRAVEL_QDC", true, true);
                    AddSort(def, campos, "BELRAVEL_Ambiente_Titulo", true, true);
                    AddSort(def, campos, "BELRAVEL_Circuito", false, false);
                    AddSort(def, campos, "BELRAVEL_Secao_mm2", false, false);
                    AddSort(def, campos, "BELRAVEL_Condutor", false, false);
                }
                else if (string.Equals(tipoTabela, "Quantidades Por Ambiente", StringComparison.OrdinalIgnoreCase))
                {
                    // Ordem: circuito, depois BELRAVEL_Secao_mm2 com linha em branco entre as seções,
                    // e por fim BELRAVEL_Ordem para os cabos dentro da mesma seção.
                    AddSort(def, campos, "BELRAVEL_QDC", true, true);
                    AddSort(def, campos, "BELRAVEL_Ambiente_Titulo", true, true);
                    AddSort(def, campos, "BELRAVEL_Circuito", false, false);
                    // Section sorts with a blank line but no header, which gives a gap between
                    // section groups inside one circuit.
                    AddSort(def, campos, "BELRAVEL_Secao_mm2", false, true);
                    AddSort(def, campos, "BELRAVEL_Ordem", false, false);
                }
                else if (string.Equals(tipoTabela, "Lista De Cabos", StringComparison.OrdinalIgnoreCase))
                {
                    // Ordem: Tipo de cabo, depois Seção, depois Condutor.
                    AddSort(def, campos, "BELRAVEL_Tipo_Cabo", false, false);
                    AddSort(def, campos, "BELRAVEL_Secao_mm2", false, false);
                    AddSort(def, campos, "BELRAVEL_Condutor", false, false);
                }
                else if (string.Equals(tipoTabela, "Resumo De Cabos", StringComparison.OrdinalIgnoreCase))
                {
                    AddSort(def, campos, "BELRAVEL_Tipo_Cabo", false, false);
                    AddSort(def, campos, "BELRAVEL_Secao_mm2", false, false);
                    AddSort(def, campos, "BELRAVEL_Condutor", false, false);
                }
                else if (string.Equals(tipoTabela, "Resumo De Fiação", StringComparison.OrdinalIgnoreCase))
                {
                    // Groups rows by block, with a header per block. The BELRAVEL_Ordem level
                    // takes effect only if that field is present in campos.
                    AddSort(def, campos, "BELRAVEL_Bloco", true, true);
                    AddSort(def, campos, "BELRAVEL_Ordem", false, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one sort/group level for a field created in this schedule; a missing or null field
        /// is skipped without error. ShowHeader and ShowBlankLine are set in separate try blocks,
        /// so if one of them fails the level is still added with the other flag set.
        /// </summary>
        private static void AddSort(Autodesk.Revit.DB.ScheduleDefinition def, Dictionary<string, Autodesk.Revit.DB.ScheduleField> campos, string nomeParametro, bool header, bool blankLine)
        {
            try
            {
                Autodesk.Revit.DB.ScheduleField f;
                if (!campos.TryGetValue(nomeParametro, out f) || f == null) return;

                Autodesk.Revit.DB.ScheduleSortGroupField sg = new Autodesk.Revit.DB.ScheduleSortGroupField(f.FieldId);
                try { sg.ShowHeader = header; } catch { }
                try { sg.ShowBlankLine = blankLine; } catch { }
                // Levels accumulate in call order, so the first AddSort call on a definition sets
                // the primary sort.
                def.AddSortGroupField(sg);
            }
            catch
            {
            }
        }
        // --------------------------------------------------------------------
        // Mapa dos campos agendaveis do schedule.
        // Registra cada campo pelo nome exibido e também pelo nome do próprio parâmetro (ex.: BELRAVEL_*).
        // --------------------------------------------------------------------
        private static Dictionary<string, Autodesk.Revit.DB.SchedulableField> MontarMapaCamposSchedulaveis(Autodesk.Revit.DB.ScheduleDefinition def, Autodesk.Revit.DB.Document doc)
        {
            // Builds a case-insensitive lookup of every schedulable field in the definition. Each
            // field is registered under its display name. When it refers to a parameter element,
            // it is also registered under that element's name, so it can be found by its
            // BELRAVEL_* name even if the display name differs. An error on one field skips only
            // that field; an error while listing fields returns what was collected so far,
            // possibly an empty map.
            Dictionary<string, Autodesk.Revit.DB.SchedulableField> mapa = new Dictionary<string, Autodesk.Revit.DB.SchedulableField>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Autodesk.Revit.DB.SchedulableField f in def.GetSchedulableFields())
                {
                    try
                    {
                        string nome = Safe(f.GetName(doc));
                        AdicionarCampoMapa(mapa, nome, f);

                        Autodesk.Revit.DB.ElementId pid = f.ParameterId;
                        // A field with a null or invalid parameter id, or whose id resolves to no
                        // element, is registered by display name only.
                        if (pid != null && pid != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        {
                            Autodesk.Revit.DB.Element e = doc.GetElement(pid);
                            if (e != null)
                            {
                                AdicionarCampoMapa(mapa, Safe(e.Name), f);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
            return mapa;
        }

        /// <summary>
        /// Adds a trimmed key only if it is not present yet, so when two fields share a name the
        /// first one enumerated wins. Blank names and null fields are ignored.
        /// </summary>
        private static void AdicionarCampoMapa(Dictionary<string, Autodesk.Revit.DB.SchedulableField> mapa, string nome, Autodesk.Revit.DB.SchedulableField f)
        {
            try
            {
                if (mapa == null || f == null || string.IsNullOrWhiteSpace(nome)) return;
                nome = nome.Trim();
                if (!mapa.ContainsKey(nome)) mapa.Add(nome, f);
            }
            catch
            {
            }
        }


        // --------------------------------------------------------------------
        // Estilo visual das tabelas
        // --------------------------------------------------------------------
        // Só cores/fundos/fontes; apenas aplica estilo visual.
        // Usa reflexão para funcionar bem em versões diferentes da API sem depender de nomes rígidos.
        private static void AplicarEstiloVisualSchedule(Autodesk.Revit.DB.ViewSchedule vs, string tipoTabela)
        {
            // Styles the header section first, then the first body rows as column headers. For the
            // wiring summary it also styles the block title rows. Table data and sections are
            // reached through Invocar by method name, and any part that comes back null is
            // skipped.
            try
            {
                if (vs == null) return;

                object tableData = Invocar(vs, "GetTableData", new object[] { });
                if (tableData == null) return;

                object headerSection = Invocar(tableData, "GetSectionData", new object[] { Autodesk.Revit.DB.SectionType.Header });
                if (headerSection != null) AplicarEstiloSecaoCabecalho(headerSection);

                object bodySection = Invocar(tableData, "GetSectionData", new object[] { Autodesk.Revit.DB.SectionType.Body });
                if (bodySection != null)
                {
                    AplicarEstiloCabecalhosHorizontaisSchedule(vs, bodySection, tipoTabela);
                    // Block rows are recognized by their cell text, so this pass needs the view as
                    // well as the body section.
                    if (string.Equals(tipoTabela, "Resumo De Fiação", StringComparison.OrdinalIgnoreCase))
                        AplicarEstiloBlocosResumoFiacao(vs, bodySection);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Colors every overridable cell of the header section. The first row gets one color pair
        /// and every later row a second pair, all bold and centered. The defaults passed for
        /// LastRowNumber (-1) and FirstRowNumber (0) make the row range empty when the bounds are
        /// not read, so nothing is styled in that case.
        /// </summary>
        private static void AplicarEstiloSecaoCabecalho(object secao)
        {
            try
            {
                int r0 = GetIntProp(secao, "FirstRowNumber", 0);
                int r1 = GetIntProp(secao, "LastRowNumber", -1);
                int c0 = GetIntProp(secao, "FirstColumnNumber", 0);
                int c1 = GetIntProp(secao, "LastColumnNumber", 0);
                if (r1 < r0 || c1 < c0) return;

                for (int r = r0; r <= r1; r++)
                {
                    bool titulo = (r == r0);
                    for (int c = c0; c <= c1; c++)
                    {
                        // Cells that do not accept overrides keep their look;
                        // PermiteOverrideEstiloCelula answers true when it cannot tell.
                        if (!PermiteOverrideEstiloCelula(secao, r, c)) continue;
                        Autodesk.Revit.DB.TableCellStyle estilo = CriarEstiloVisualCelula(
                            titulo ? new Autodesk.Revit.DB.Color(16, 92, 146) : new Autodesk.Revit.DB.Color(214, 237, 250),
                            titulo ? new Autodesk.Revit.DB.Color(255, 255, 255) : new Autodesk.Revit.DB.Color(12, 39, 64),
                            true);
                        DefinirAlinhamentoCentralTableCellStyle(estilo);
                        DefinirTableCellStyle(secao, r, c, estilo);
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Turns on striped rows and sets their color by trying several property and parameter
        /// names, in both English and Portuguese. An attempt has an effect only if that name exists
        /// on this schedule with the right type and is writable; the other attempts are silently
        /// ignored. Calling it again just sets the same values.
        /// </summary>
        private static void AplicarZebradoNativoSchedule(Autodesk.Revit.DB.ViewSchedule vs)
        {
            try
            {
                if (vs == null) return;

                // A opção nativa "Use Striped Rows / Usar linhas listradas".
                TrySetBoolProperty(vs, "UseStripedRows", true);
                TrySetBoolProperty(vs, "UsesStripedRows", true);
                TrySetBoolProperty(vs, "ShowStripedRows", true);
                TrySetBoolProperty(vs, "DisplayStripedRows", true);
                TrySetBoolProperty(vs, "IsStripedRowsEnabled", true);

                Autodesk.Revit.DB.Color corZebrada = new Autodesk.Revit.DB.Color(224, 246, 255); // BELRAVEL: linhas listradas #E0F6FF
                TrySetColorProperty(vs, "StripedRowsColor", corZebrada);
                TrySetColorProperty(vs, "StripeRowsColor", corZebrada);
                TrySetColorProperty(vs, "StripedRowColor", corZebrada);
                TrySetColorProperty(vs, "AlternateRowsColor", corZebrada);
                TrySetColorProperty(vs, "AlternatingRowsColor", corZebrada);

                // 1 is the integer form of true for a yes/no parameter.
                TrySetParameterByPossibleNames(vs, new string[]
                {
                    "Use Striped Rows", "Striped Rows", "Usar linhas listradas", "Linhas listradas",
                    "Linhas alternadas", "Alternar cores das linhas"
                }, 1);

                // The color is written as a packed integer, built by
                // TrySetColorParameterByPossibleNames.
                TrySetColorParameterByPossibleNames(vs, new string[]
                {
                    "Striped Rows Color", "Stripe Rows Color", "Cor das linhas listradas",
                    "Cor linhas listradas", "Cor das linhas alternadas"
                }, corZebrada);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets a public bool property by name through reflection. It does nothing when the
        /// property is missing, read-only or not of type bool, and swallows any exception from the
        /// setter.
        /// </summary>
        private static void TrySetBoolProperty(object obj, string propName, bool value)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propName)) return;
                System.Reflection.PropertyInfo pi = obj.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite && pi.PropertyType == typeof(bool)) pi.SetValue(obj, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Writes only a property declared exactly as the Revit Color type; a null color or a blank
        /// name is ignored.
        /// </summary>
        private static void TrySetColorProperty(object obj, string propName, Autodesk.Revit.DB.Color value)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propName) || value == null) return;
                System.Reflection.PropertyInfo pi = obj.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite && pi.PropertyType == typeof(Autodesk.Revit.DB.Color)) pi.SetValue(obj, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Tries every name in order and sets each writable parameter it finds, so several matching
        /// names all receive the value. A failure on one name does not stop the others.
        /// </summary>
        private static void TrySetParameterByPossibleNames(Autodesk.Revit.DB.Element e, IEnumerable<string> nomes, int valor)
        {
            try
            {
                if (e == null || nomes == null) return;
                foreach (string nome in nomes)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        Autodesk.Revit.DB.Parameter p = e.LookupParameter(nome);
                        if (p == null || p.IsReadOnly) continue;
                        p.Set(valor);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Packs the color as red &lt;&lt; 16 | green &lt;&lt; 8 | blue and writes that integer to
        /// each writable parameter found. For the stripe color (224, 246, 255) this gives 224 *
        /// 65536 + 246 * 256 + 255 = 14743295, which is 0xE0F6FF.
        /// </summary>
        private static void TrySetColorParameterByPossibleNames(Autodesk.Revit.DB.Element e, IEnumerable<string> nomes, Autodesk.Revit.DB.Color cor)
        {
            try
            {
                if (e == null || nomes == null || cor == null) return;
                // Each channel is clamped to 0..255 so it cannot spill into the neighbouring byte
                // of the packed value.
                int r = Math.Max(0, Math.Min(255, (int)cor.Red));
                int g = Math.Max(0, Math.Min(255, (int)cor.Green));
                int b = Math.Max(0, Math.Min(255, (int)cor.Blue));
                int colorRef = (r << 16) | (g << 8) | b;
                foreach (string nome in nomes)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        Autodesk.Revit.DB.Parameter p = e.LookupParameter(nome);
                        if (p == null || p.IsReadOnly) continue;
                        p.Set(colorRef);
                    }
                    catch { }
                }
            }
            catch { }
        }


        /// <summary>
        /// Gives data rows a fill with black, non-bold text. It starts two rows below the body's
        /// first row, so the two header rows styled by AplicarEstiloCabecalhosHorizontaisSchedule
        /// keep their look. For example, with body rows 0 to 5 only rows 2 to 5 are considered.
        /// </summary>
        private static void AplicarEstiloZebradoLinhasSchedule(Autodesk.Revit.DB.ViewSchedule vs, object secao, string tipoTabela)
        {
            try
            {
                int r0 = GetIntProp(secao, "FirstRowNumber", 0);
                int r1 = GetIntProp(secao, "LastRowNumber", -1);
                int c0 = GetIntProp(secao, "FirstColumnNumber", 0);
                int c1 = GetIntProp(secao, "LastColumnNumber", 0);
                if (r1 < r0 || c1 < c0) return;

                // Aplica o fundo nas linhas de dados que têm texto; linhas vazias ficam sem fundo.
                int primeiraLinhaDados = r0 + 2; // linha 3 do schedule
                Autodesk.Revit.DB.Color corZebrada = new Autodesk.Revit.DB.Color(235, 248, 235); // #EBF8EB
                Autodesk.Revit.DB.Color corTextoPreta = new Autodesk.Revit.DB.Color(0, 0, 0); // #000000

                for (int r = primeiraLinhaDados; r <= r1; r++)
                {
                    string textoLinha = TextoLinhaSchedule(vs, secao, Autodesk.Revit.DB.SectionType.Body, r, c0, c1);
                    // TextoLinhaSchedule returns an empty string for a row whose cells are all
                    // blank, such as a group spacing row.
                    if (string.IsNullOrWhiteSpace(textoLinha)) continue; // elimina faixas verdes em linhas vazias

                    for (int c = c0; c <= c1; c++)
                    {
                        if (!PermiteOverrideEstiloCelula(secao, r, c)) continue;
                        Autodesk.Revit.DB.TableCellStyle estilo = CriarEstiloVisualCelula(corZebrada, corTextoPreta, false);
                        DefinirAlinhamentoCentralTableCellStyle(estilo);
                        DefinirTableCellStyle(secao, r, c, estilo);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Styles the first two body rows as column headers. Each of the two rows gets its own
        /// fill, and both share dark bold text. ultimaLinhaCabecalho caps the range at the last
        /// row: a body with rows 0 to 5 styles rows 0 and 1, while a body with only row 0 styles
        /// just that row.
        /// </summary>
        private static void AplicarEstiloCabecalhosHorizontaisSchedule(Autodesk.Revit.DB.ViewSchedule vs, object secao, string tipoTabela)
        {
            try
            {
                int r0 = GetIntProp(secao, "FirstRowNumber", 0);
                int r1 = GetIntProp(secao, "LastRowNumber", -1);
                int c0 = GetIntProp(secao, "FirstColumnNumber", 0);
                int c1 = GetIntProp(secao, "LastColumnNumber", 0);
                if (r1 < r0 || c1 < c0) return;

                // As duas primeiras linhas do corpo recebem o estilo de cabeçalho.
                int ultimaLinhaCabecalho = Math.Min(r1, r0 + 1);
                for (int r = r0; r <= ultimaLinhaCabecalho; r++)
                {
                    bool segundaLinha = (r == r0 + 1);
                    for (int c = c0; c <= c1; c++)
                    {
                        if (!PermiteOverrideEstiloCelula(secao, r, c)) continue;
                        Autodesk.Revit.DB.TableCellStyle estilo = CriarEstiloVisualCelula(
                            segundaLinha ? new Autodesk.Revit.DB.Color(214, 237, 250) : new Autodesk.Revit.DB.Color(198, 226, 242),
                            new Autodesk.Revit.DB.Color(8, 42, 68),
                            true);
                        DefinirAlinhamentoCentralTableCellStyle(estilo);
                        DefinirTableCellStyle(secao, r, c, estilo);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Highlights the block title rows of the wiring summary. A row qualifies when the text of
        /// its first column, upper-cased with the invariant culture, is exactly one of the three
        /// block labels. Every overridable cell of that row then gets the block colors, bold and
        /// centered.
        /// </summary>
        private static void AplicarEstiloBlocosResumoFiacao(Autodesk.Revit.DB.ViewSchedule vs, object secao)
        {
            try
            {
                int r0 = GetIntProp(secao, "FirstRowNumber", 0);
                int r1 = GetIntProp(secao, "LastRowNumber", -1);
                int c0 = GetIntProp(secao, "FirstColumnNumber", 0);
                int c1 = GetIntProp(secao, "LastColumnNumber", 0);
                if (r1 < r0 || c1 < c0) return;

                for (int r = r0; r <= r1; r++)
                {
                    // Upper-casing makes the match ignore case, e.g. "Totais" becomes "TOTAIS".
                    // Accented letters keep their accents, so the labels are compared with the
                    // accents as written.
                    string txt = SafeCellText(vs, secao, Autodesk.Revit.DB.SectionType.Body, r, c0).ToUpperInvariant();
                    if (txt != "CONFIGURAÇÃO" && txt != "DADOS GERAIS" && txt != "TOTAIS") continue;
                    for (int c = c0; c <= c1; c++)
                    {
                        if (!PermiteOverrideEstiloCelula(secao, r, c)) continue;
                        Autodesk.Revit.DB.TableCellStyle estilo = CriarEstiloVisualCelula(new Autodesk.Revit.DB.Color(226, 246, 255), new Autodesk.Revit.DB.Color(18, 88, 128), true);
                        DefinirAlinhamentoCentralTableCellStyle(estilo);
                        DefinirTableCellStyle(secao, r, c, estilo);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a cell style with background color, text color and boldness. The override flags
        /// are switched on first so the values are applied in place of the defaults. Each property
        /// name is tried through reflection, and names that do not exist on this API are skipped.
        /// The style is returned even when every reflection step fails, in which case it carries no
        /// overrides.
        /// </summary>
        private static Autodesk.Revit.DB.TableCellStyle CriarEstiloVisualCelula(Autodesk.Revit.DB.Color background, Autodesk.Revit.DB.Color foreground, bool bold)
        {
            Autodesk.Revit.DB.TableCellStyle estilo = new Autodesk.Revit.DB.TableCellStyle();
            try
            {
                Autodesk.Revit.DB.TableCellStyleOverrideOptions opt = new Autodesk.Revit.DB.TableCellStyleOverrideOptions();
                SetBoolPropByReflection(opt, "BackgroundColor", true);
                SetBoolPropByReflection(opt, "FontColor", true);
                SetBoolPropByReflection(opt, "TextColor", true);
                SetBoolPropByReflection(opt, "Bold", true);
                SetBoolPropByReflection(opt, "FontBold", true);
                // SetCellStyleOverrideOptions is looked up by name; the null-conditional call does
                // nothing when the method is not found.
                try { estilo.GetType().GetMethod("SetCellStyleOverrideOptions")?.Invoke(estilo, new object[] { opt }); } catch { }

                SetPropByReflection(estilo, "BackgroundColor", background);
                SetPropByReflection(estilo, "TextColor", foreground);
                SetPropByReflection(estilo, "FontColor", foreground);
                SetPropByReflection(estilo, "IsFontBold", bold);
                SetPropByReflection(estilo, "Bold", bold);
            }
            catch
            {
            }
            return estilo;
        }

        /// <summary>
        /// Requests centered horizontal and middle vertical alignment under two naming variants.
        /// SetEnumPropByReflection receives the enum member names as strings.
        /// </summary>
        private static void DefinirAlinhamentoCentralTableCellStyle(Autodesk.Revit.DB.TableCellStyle estilo)
        {
            try
            {
                if (estilo == null) return;
                // Tenta os nomes possíveis das propriedades de alinhamento por reflexão.
                SetEnumPropByReflection(estilo, "FontHorizontalAlignment", "Center");
                SetEnumPropByReflection(estilo, "FontVerticalAlignment", "Middle");
                SetEnumPropByReflection(estilo, "HorizontalAlignment", "Center");
                SetEnumPropByReflection(estilo, "VerticalAlignment", "Middle");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the style to one cell through the section's SetCellStyle, called by name. Null
        /// inputs and errors leave the cell unchanged.
        /// </summary>
        private static void DefinirTableCellStyle(object secao, int row, int col, Autodesk.Revit.DB.TableCellStyle estilo)
        {
            try
            {
                if (secao == null || estilo == null) return;
                Invocar(secao, "SetCellStyle", new object[] { row, col, estilo });
            }
            catch
            {
            }
        }


        /// <summary>
        /// Asks the section whether a cell accepts style overrides. Only a bool answer is used; if
        /// the call throws or returns anything else, the cell is treated as overridable.
        /// </summary>
        private static bool PermiteOverrideEstiloCelula(object secao, int row, int col)
        {
            try
            {
                object r = Invocar(secao, "AllowOverrideCellStyle", new object[] { row, col });
                if (r is bool) return (bool)r;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Joins the trimmed non-blank texts of columns firstCol to lastCol with " | ". A row whose
        /// cells are all blank gives an empty string, which callers use to detect empty rows.
        /// </summary>
        private static string TextoLinhaSchedule(Autodesk.Revit.DB.ViewSchedule vs, object secao, Autodesk.Revit.DB.SectionType tipoSecao, int row, int firstCol, int lastCol)
        {
            try
            {
                List<string> partes = new List<string>();
                for (int c = firstCol; c <= lastCol; c++)
                {
                    string txt = SafeCellText(vs, secao, tipoSecao, row, c);
                    if (!string.IsNullOrWhiteSpace(txt)) partes.Add(txt.Trim());
                }
                return string.Join(" | ", partes).Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads a cell's text from the section's GetCellText(row, col) first. If that gives null,
        /// it reads the view's GetCellText(section type, row, col). Returns an empty string when
        /// both give null or a call throws.
        /// </summary>
        private static string SafeCellText(Autodesk.Revit.DB.ViewSchedule vs, object secao, Autodesk.Revit.DB.SectionType tipoSecao, int row, int col)
        {
            try
            {
                object r = Invocar(secao, "GetCellText", new object[] { row, col });
                if (r != null) return Safe(r.ToString());
                object r2 = Invocar(vs, "GetCellText", new object[] { tipoSecao, row, col });
                if (r2 != null) return Safe(r2.ToString());
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Makes the same checks as TrySetBoolProperty except the blank-name guard; it is used for
        /// the override option flags.
        /// </summary>
        private static void SetBoolPropByReflection(object obj, string propName, bool value)
        {
            try
            {
                if (obj == null) return;
                System.Reflection.PropertyInfo pi = obj.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite && pi.PropertyType == typeof(bool)) pi.SetValue(obj, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Writes any value to a writable property by name without checking its type. A mismatched
        /// value makes SetValue throw, the exception is swallowed, and the property keeps its old
        /// value.
        /// </summary>
        private static void SetPropByReflection(object obj, string propName, object value)
        {
            try
            {
                if (obj == null) return;
                System.Reflection.PropertyInfo pi = obj.GetType().GetProperty(propName);
                if (pi != null && pi.CanWrite) pi.SetValue(obj, value, null);
            }
            catch { }
        }
    }
}
