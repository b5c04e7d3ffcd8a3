/*
 * Splits a composite outlet/switch family instance into one circuit item per nested module, and
 * provides the level, panel-name, category and Space lookups used when collecting devices for
 * circuiting. AdicionarItensPorModulosTomadaInterruptor classifies each subcomponent by keyword
 * matching on its name, family/type and category text. Each property of a new item is filled
 * through a fixed fallback chain: the subcomponent's own parameters, then the parent's parameters
 * carrying a "Tomada_" or "Interruptor_" prefix, then the base item, then the panel name. The
 * Space lookups try the instance's native Space, then its insertion point, then interior points,
 * then its subcomponents, and reject matches whose level does not fit. Almost every step swallows
 * exceptions and returns a neutral value, so a failing element is skipped rather than stopping the
 * command.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Adds one item to itens for each nested subcomponent recognised as an outlet or a switch
        /// module, and returns true if at least one was added. Subcomponents that match neither
        /// keyword set are ignored. A failure on one subcomponent skips only that subcomponent, and
        /// items already appended stay in the list. When the method returns false, itens is left
        /// exactly as it was received.
        /// </summary>
        private static bool AdicionarItensPorModulosTomadaInterruptor(
            Document doc,
            Element elementoPrincipal,
            Space space,
            string qdcNome,
            CircuitarDispositivoItem itemBase,
            List<CircuitarDispositivoItem> itens)
        {
            // Set only right after an item is added, so the return value reports whether any
            // module was turned into an item, not merely whether subcomponents exist.
            bool encontrouModulo = false;

            try
            {
                // Missing inputs return false before itens is touched.
                if (doc == null || elementoPrincipal == null || itemBase == null || itens == null)
                    return false;

                // Only family instances can have nested subcomponents, so any other element type
                // yields no modules.
                FamilyInstance principal = elementoPrincipal as FamilyInstance;
                if (principal == null)
                    return false;

                ICollection<ElementId> subIds = null;
                // If GetSubComponentIds throws, the element is treated as having no subcomponents.
                try { subIds = principal.GetSubComponentIds(); }
                catch { subIds = null; }

                if (subIds == null || subIds.Count == 0)
                    return false;

                foreach (ElementId subId in subIds)
                {
                    try
                    {
                        // An id that no longer resolves in the document is skipped.
                        Element sub = doc.GetElement(subId);
                        if (sub == null)
                            continue;

                        // All three texts are joined with spaces into one string, so a keyword
                        // found in the name, the family/type or the category counts equally.
                        string risco = Normalizar(ObterNomeElemento(sub) + " " + ObterFamiliaTipo(sub) + " " + ObterCategoriaLegivel(sub));

                        // Matching is by substring, so any longer word that contains one of these
                        // fragments also marks the subcomponent as an outlet.
                        bool ehTomada = risco.Contains("tomada") ||
                                        risco.Contains("outlet") ||
                                        risco.Contains("socket") ||
                                        risco.Contains("receptacle") ||
                                        risco.Contains("tug") ||
                                        risco.Contains("tue");

                        // Computed independently of ehTomada, so a text such as a combined
                        // outlet-with-switch type can set both flags at once.
                        bool ehInterruptor = risco.Contains("interruptor") ||
                                             risco.Contains("tecla") ||
                                             risco.Contains("switch") ||
                                             risco.Contains("command") ||
                                             risco.Contains("comando");

                        // These phrases describe a module more specifically than the loose
                        // keywords above, and they override both flags below.
                        bool ehModuloTeclaExplicito =
                            risco.Contains("modulo de tecla") ||
                            risco.Contains("módulo de tecla") ||
                            risco.Contains("modulo interruptor") ||
                            risco.Contains("módulo interruptor") ||
                            risco.Contains("modulo de interruptor") ||
                            risco.Contains("módulo de interruptor");

                        bool ehModuloTomadaExplicito =
                            risco.Contains("modulo de tomada") ||
                            risco.Contains("módulo de tomada") ||
                            risco.Contains("tomada nao listavel") ||
                            risco.Contains("tomada não listavel") ||
                            risco.Contains("tomada nao listável") ||
                            risco.Contains("tomada não listável");

                        // The switch-module phrase is tested first. A text containing both a
                        // switch-module phrase and an outlet-module phrase therefore ends up as a
                        // switch.
                        if (ehModuloTeclaExplicito)
                        {
                            ehTomada = false;
                            ehInterruptor = true;
                        }
                        else if (ehModuloTomadaExplicito)
                        {
                            ehTomada = true;
                            ehInterruptor = false;
                        }

                        // Both flags false means the subcomponent is neither kind, and it produces
                        // no item.
                        if (!ehTomada && !ehInterruptor)
                            continue;

                        // When both flags are still true after the overrides, this branch wins,
                        // because it ends with continue before the switch branch is reached.
                        if (ehTomada)
                        {
                            CircuitarDispositivoItem novo = new CircuitarDispositivoItem();

                            // ElementIdInt identifies the module itself, while
                            // ElementoPrincipalIdInt ties it back to the composite instance it
                            // sits in.
                            novo.ElementIdInt = BelravelIdInt(sub.Id);
                            novo.ElementoPrincipalIdInt = BelravelIdInt(elementoPrincipal.Id);
                            novo.NivelIdInt = itemBase.NivelIdInt;
                            novo.Ambiente = itemBase.Ambiente;
                            novo.Categoria = "Tomadas";
                            novo.FamiliaTipo = ObterFamiliaTipo(sub);
                            // A module without a readable family/type inherits the parent's label
                            // with a suffix, so it can still be told apart from the parent item.
                            if (string.IsNullOrWhiteSpace(novo.FamiliaTipo))
                                novo.FamiliaTipo = itemBase.FamiliaTipo + " | Módulo Tomada";

                            // Apparent power is read from the subcomponent first. A value of zero
                            // or less counts as missing, so an explicit 0 falls through to the
                            // next source.
                            novo.PotenciaVa = LerParametroNumeroOuTexto(sub,
                                "BELRAVEL_Potencia_VA",
                                "V8_Potencia_VA",
                                "Potência VA",
                                "Potencia VA",
                                "Potência aparente",
                                "Potencia aparente",
                                "Carga aparente",
                                "Potência Aparente (VA)",
                                "Potencia Aparente (VA)",
                                "Power VA",
                                "Apparent Load",
                                "Apparent Power",
                                "VA");

                            if (novo.PotenciaVa <= 0.0)
                            {
                                // Second source: the parent's "Tomada_"-prefixed parameters. These
                                // let one composite family carry separate values for its outlet
                                // part.
                                novo.PotenciaVa = LerParametroNumeroOuTexto(elementoPrincipal,
                                    "Tomada_Potência Aparente",
                                    "Tomada_Potencia Aparente",
                                    "Tomada_Carga Aparente",
                                    "Tomada_Apparent Load",
                                    "Tomada_Apparent Power",
                                    "Tomada_Potência",
                                    "Tomada_Potencia");
                            }

                            // Last resort is the base item's power. If that is also zero, the item
                            // keeps zero.
                            if (novo.PotenciaVa <= 0.0)
                                novo.PotenciaVa = itemBase.PotenciaVa;

                            // Voltage uses a different order from power: parent "Tomada_"
                            // parameters first, then the base item, and only then the
                            // subcomponent's own parameters.
                            novo.Tensao = LerParametroNumeroOuTexto(elementoPrincipal,
                                "Tomada_Tensão",
                                "Tomada_Tensao",
                                "Tomada_Voltage",
                                "Tomada_Volts");

                            if (novo.Tensao <= 0.0)
                                novo.Tensao = itemBase.Tensao;

                            // Reached only when both the parent and the base item lack a positive
                            // voltage.
                            if (novo.Tensao <= 0.0)
                            {
                                novo.Tensao = LerParametroNumeroOuTexto(sub,
                                    "BELRAVEL_Tensao",
                                    "V8_Tensao",
                                    "Tensão",
                                    "Tensao",
                                    "Voltagem",
                                    "Voltage",
                                    "Volts",
                                    "V");
                            }

                            // Power factor goes subcomponent, then parent "Tomada_" parameters,
                            // then base item, with zero or less counted as missing at each step.
                            novo.FatorPotencia = LerParametroNumeroOuTexto(sub,
                                "BELRAVEL_Fator_Potencia",
                                "V8_Fator_Potencia",
                                "Fator de Potência",
                                "Fator de Potencia",
                                "FP",
                                "Power Factor",
                                "PF");

                            if (novo.FatorPotencia <= 0.0)
                            {
                                novo.FatorPotencia = LerParametroNumeroOuTexto(elementoPrincipal,
                                    "Tomada_Fator de Potência",
                                    "Tomada_Fator de Potencia",
                                    "Tomada_Power Factor",
                                    "Tomada_FP",
                                    "Tomada_PF");
                            }

                            if (novo.FatorPotencia <= 0.0)
                                novo.FatorPotencia = itemBase.FatorPotencia;

                            // Circuit number is read from the subcomponent, but it is kept only if
                            // CircuitoNativoNomeadoValido accepts it.
                            novo.Circuito = LerParametroTexto(sub,
                                "BELRAVEL_Numero_Circuito",
                                "V8_Numero_Circuito",
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuit",
                                "Circuito",
                                "Circuit Name",
                                "Number");

                            // An empty or rejected value is replaced by the parent's prefixed
                            // value, even when that one is empty too. There is no base-item
                            // fallback for the circuit.
                            if (string.IsNullOrWhiteSpace(novo.Circuito) || !CircuitoNativoNomeadoValido(novo.Circuito))
                            {
                                novo.Circuito = LerParametroTexto(elementoPrincipal,
                                    "Tomada_Número do Circuito",
                                    "Tomada_Numero do Circuito",
                                    "Tomada_Circuito",
                                    "Tomada_Circuit Number",
                                    "Tomada_Circuit");
                            }

                            // Load type is read from the subcomponent, then from the parent's
                            // "Tomada_" parameters when empty.
                            novo.Uso = LerParametroTexto(sub,
                                "BELRAVEL_Tipo_Carga",
                                "V8_Tipo_Carga",
                                "Tipo de Carga",
                                "Tipo Carga",
                                "Tipo da Carga",
                                "Load Type",
                                "Load Classification",
                                "Uso",
                                "Use",
                                "Utilização",
                                "Utilizacao",
                                "Service Type");

                            if (string.IsNullOrWhiteSpace(novo.Uso))
                            {
                                novo.Uso = LerParametroTexto(elementoPrincipal,
                                    "Tomada_Tipo de Carga",
                                    "Tomada_Tipo da Carga",
                                    "Tomada_Load Classification",
                                    "Tomada_Load Type",
                                    "Tomada_Uso",
                                    "Tomada_Use");
                            }

                            // An outlet never keeps a lighting or command load type. Empty,
                            // "ilumin…" or "comando…" values all become "TUG".
                            if (string.IsNullOrWhiteSpace(novo.Uso) || Normalizar(novo.Uso).Contains("ilumin") || Normalizar(novo.Uso).Contains("comando"))
                                novo.Uso = "TUG";

                            // Phase count follows the same order as voltage: parent "Tomada_"
                            // parameters, then base item, then the subcomponent.
                            novo.Fase = LerParametroTexto(elementoPrincipal,
                                "Tomada_Nº de Fases",
                                "Tomada_N° de Fases",
                                "Tomada_Numero de Fases",
                                "Tomada_Número de Fases",
                                "Tomada_Fase",
                                "Tomada_Fases",
                                "Tomada_Phase",
                                "Tomada_Phases",
                                "Tomada_Poles");

                            if (string.IsNullOrWhiteSpace(novo.Fase))
                                novo.Fase = itemBase.Fase;

                            if (string.IsNullOrWhiteSpace(novo.Fase))
                            {
                                novo.Fase = LerParametroTexto(sub,
                                    "BELRAVEL_Fase",
                                    "V8_Fase",
                                    "Nº de Fases",
                                    "N° de Fases",
                                    "Número de Fases",
                                    "Numero de Fases",
                                    "Fase",
                                    "Fases",
                                    "Phase",
                                    "Phases",
                                    "Poles");
                            }

                            // Panel goes subcomponent, then parent "Tomada_" parameters, then the
                            // base item's panel, and finally the qdcNome argument.
                            novo.Qdc = LerParametroTexto(sub,
                                "BELRAVEL_QDC",
                                "V8_QDC",
                                "QDC",
                                "Quadro",
                                "Quadro de Distribuição",
                                "Quadro de Distribuicao",
                                "Painel",
                                "Panel",
                                "Panel Name",
                                "Distribution Board",
                                "Board",
                                "Source Panel");

                            if (string.IsNullOrWhiteSpace(novo.Qdc))
                            {
                                novo.Qdc = LerParametroTexto(elementoPrincipal,
                                    "Tomada_QDC",
                                    "Tomada_Quadro",
                                    "Tomada_Painel",
                                    "Tomada_Panel");
                            }

                            // If itemBase.Qdc is blank, the qdcNome passed in is used, so the item
                            // gets a panel whenever either of them is set.
                            if (string.IsNullOrWhiteSpace(novo.Qdc))
                                novo.Qdc = !string.IsNullOrWhiteSpace(itemBase.Qdc) ? itemBase.Qdc : qdcNome;

                            // Description goes subcomponent, then parent "Tomada_" parameters,
                            // then base item.
                            novo.Descricao = LerParametroTexto(sub,
                                "BELRAVEL_Descricao_Circuito",
                                "V8_Descricao_Circuito",
                                "Descrição do Circuito",
                                "Descricao do Circuito",
                                "Circuit Description",
                                "Descrição",
                                "Descricao",
                                "Description",
                                "Comments",
                                "Comentários",
                                "Comentarios",
                                "Observação",
                                "Observacao",
                                "Notes");

                            if (string.IsNullOrWhiteSpace(novo.Descricao))
                            {
                                novo.Descricao = LerParametroTexto(elementoPrincipal,
                                    "Tomada_Descrição",
                                    "Tomada_Descricao",
                                    "Tomada_Description",
                                    "Tomada_Comments");
                            }

                            if (string.IsNullOrWhiteSpace(novo.Descricao))
                                novo.Descricao = itemBase.Descricao;

                            // Outlet modules are not tied to any switch command, so their command
                            // id is always empty.
                            novo.IdComando = string.Empty;
                            novo.FuncaoCircuito = "Tomada";

                            itens.Add(novo);
                            encontrouModulo = true;
                            // Skips the switch branch for this subcomponent, which is how the
                            // outlet classification takes precedence.
                            continue;
                        }

                        // Switch branch. It builds the item the same way but with
                        // "Interruptor_"-prefixed parent parameters and with no load of its own.
                        if (ehInterruptor)
                        {
                            CircuitarDispositivoItem novo = new CircuitarDispositivoItem();

                            novo.ElementIdInt = BelravelIdInt(sub.Id);
                            novo.ElementoPrincipalIdInt = BelravelIdInt(elementoPrincipal.Id);
                            novo.NivelIdInt = itemBase.NivelIdInt;
                            novo.Ambiente = itemBase.Ambiente;
                            novo.Categoria = "Interruptores";
                            novo.FamiliaTipo = ObterFamiliaTipo(sub);
                            if (string.IsNullOrWhiteSpace(novo.FamiliaTipo))
                                novo.FamiliaTipo = itemBase.FamiliaTipo + " | Módulo Interruptor";

                            // Interruptor/comando não consome VA próprio.
                            novo.PotenciaVa = 0.0;

                            // Voltage comes only from the parent's "Interruptor_" parameters, then
                            // the base item. The subcomponent itself is never consulted here.
                            novo.Tensao = LerParametroNumeroOuTexto(elementoPrincipal,
                                "Interruptor_Tensão",
                                "Interruptor_Tensao",
                                "Interruptor_Voltage",
                                "Interruptor_Volts");

                            // Example: no parent value and a base voltage of 0 gives 127.0. A base
                            // voltage of 220 would be used as is.
                            if (novo.Tensao <= 0.0)
                                novo.Tensao = itemBase.Tensao > 0.0 ? itemBase.Tensao : 127.0;

                            // Zero power factor matches the zero VA above, because a switch module
                            // contributes no load.
                            novo.FatorPotencia = 0.0;

                            novo.Circuito = LerParametroTexto(sub,
                                "BELRAVEL_Numero_Circuito",
                                "V8_Numero_Circuito",
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuit",
                                "Circuito",
                                "Circuit Name",
                                "Number");

                            // Same rule as for outlets: a missing or rejected circuit from the
                            // subcomponent is replaced by the parent's "Interruptor_" value.
                            if (string.IsNullOrWhiteSpace(novo.Circuito) || !CircuitoNativoNomeadoValido(novo.Circuito))
                            {
                                novo.Circuito = LerParametroTexto(elementoPrincipal,
                                    "Interruptor_Número do Circuito",
                                    "Interruptor_Numero do Circuito",
                                    "Interruptor_Circuito",
                                    "Interruptor_Circuit Number",
                                    "Interruptor_Circuit");
                            }

                            novo.Uso = LerParametroTexto(sub,
                                "BELRAVEL_Tipo_Carga",
                                "V8_Tipo_Carga",
                                "Tipo de Carga",
                                "Tipo Carga",
                                "Tipo da Carga",
                                "Load Type",
                                "Load Classification",
                                "Uso",
                                "Use",
                                "Utilização",
                                "Utilizacao",
                                "Service Type");

                            if (string.IsNullOrWhiteSpace(novo.Uso))
                            {
                                novo.Uso = LerParametroTexto(elementoPrincipal,
                                    "Interruptor_Tipo de Carga",
                                    "Interruptor_Tipo da Carga",
                                    "Interruptor_Load Classification",
                                    "Interruptor_Load Type",
                                    "Interruptor_Uso",
                                    "Interruptor_Use");
                            }

                            // Unlike the outlet branch, only empty or lighting values are
                            // rewritten, here to "Comando". Any other explicit load type is kept.
                            if (string.IsNullOrWhiteSpace(novo.Uso) || Normalizar(novo.Uso).Contains("ilumin"))
                                novo.Uso = "Comando";

                            // Phase order: parent "Interruptor_" parameters, then base item, then
                            // the subcomponent.
                            novo.Fase = LerParametroTexto(elementoPrincipal,
                                "Interruptor_Nº de Fases",
                                "Interruptor_N° de Fases",
                                "Interruptor_Numero de Fases",
                                "Interruptor_Número de Fases",
                                "Interruptor_Fase",
                                "Interruptor_Fases",
                                "Interruptor_Phase",
                                "Interruptor_Phases",
                                "Interruptor_Poles");

                            if (string.IsNullOrWhiteSpace(novo.Fase))
                                novo.Fase = itemBase.Fase;

                            if (string.IsNullOrWhiteSpace(novo.Fase))
                            {
                                novo.Fase = LerParametroTexto(sub,
                                    "BELRAVEL_Fase",
                                    "V8_Fase",
                                    "Nº de Fases",
                                    "N° de Fases",
                                    "Número de Fases",
                                    "Numero de Fases",
                                    "Fase",
                                    "Fases",
                                    "Phase",
                                    "Phases",
                                    "Poles");
                            }

                            // Panel fallback chain identical to the outlet branch, with
                            // "Interruptor_" prefixes on the parent.
                            novo.Qdc = LerParametroTexto(sub,
                                "BELRAVEL_QDC",
                                "V8_QDC",
                                "QDC",
                                "Quadro",
                                "Quadro de Distribuição",
                                "Quadro de Distribuicao",
                                "Painel",
                                "Panel",
                                "Panel Name",
                                "Distribution Board",
                                "Board",
                                "Source Panel");

                            if (string.IsNullOrWhiteSpace(novo.Qdc))
                            {
                                novo.Qdc = LerParametroTexto(elementoPrincipal,
                                    "Interruptor_QDC",
                                    "Interruptor_Quadro",
                                    "Interruptor_Painel",
                                    "Interruptor_Panel");
                            }

                            if (string.IsNullOrWhiteSpace(novo.Qdc))
                                novo.Qdc = !string.IsNullOrWhiteSpace(itemBase.Qdc) ? itemBase.Qdc : qdcNome;

                            // Description goes subcomponent, then parent "Interruptor_"
                            // parameters, then base item.
                            novo.Descricao = LerParametroTexto(sub,
                                "BELRAVEL_Descricao_Circuito",
                                "V8_Descricao_Circuito",
                                "Descrição do Circuito",
                                "Descricao do Circuito",
                                "Circuit Description",
                                "Descrição",
                                "Descricao",
                                "Description",
                                "Comments",
                                "Comentários",
                                "Comentarios",
                                "Observação",
                                "Observacao",
                                "Notes");

                            if (string.IsNullOrWhiteSpace(novo.Descricao))
                            {
                                novo.Descricao = LerParametroTexto(elementoPrincipal,
                                    "Interruptor_Descrição",
                                    "Interruptor_Descricao",
                                    "Interruptor_Description",
                                    "Interruptor_Comments");
                            }

                            if (string.IsNullOrWhiteSpace(novo.Descricao))
                                novo.Descricao = itemBase.Descricao;

                            // The base item's command id is inherited only when the parent holds
                            // at most one command module. With two or more modules, inheriting
                            // would give every one of them the same id, so they stay empty
                            // instead.
                            novo.IdComando = LerIdComando(sub);
                            if (string.IsNullOrWhiteSpace(novo.IdComando) && ContarModulosComandoAninhados(doc, elementoPrincipal) <= 1)
                                novo.IdComando = itemBase.IdComando;
                            novo.FuncaoCircuito = "Comando";

                            // No continue is needed here, because this is the last step for the
                            // subcomponent.
                            itens.Add(novo);
                            encontrouModulo = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return encontrouModulo;
        }



        /// <summary>
        /// Returns the element's level as a BelravelIdInt value, or -1 when no level can be found
        /// or an exception occurs. The search tries the element's own LevelId, then its
        /// SuperComponent's, then its Host's. It checks only one step up, not the whole nesting
        /// chain.
        /// </summary>
        private static int ObterNivelIdConfiavelElementoCircuitar(Element e)
        {
            try
            {
                if (e == null)
                    return -1;

                // Starts from InvalidElementId, so a throwing LevelId getter is treated the same
                // as "no level".
                ElementId nivel = ElementId.InvalidElementId;

                try { nivel = e.LevelId; }
                catch { nivel = ElementId.InvalidElementId; }

                FamilyInstance fi = e as FamilyInstance;

                // Nested and hosted family instances often report no level of their own, so only
                // family instances get the parent/host fallbacks.
                if ((nivel == null || nivel == ElementId.InvalidElementId) && fi != null)
                {
                    try
                    {
                        Element super = fi.SuperComponent;
                        if (super != null)
                            nivel = super.LevelId;
                    }
                    catch { }

                    // The host is consulted only if the SuperComponent was missing or also had no
                    // level.
                    if (nivel == null || nivel == ElementId.InvalidElementId)
                    {
                        try
                        {
                            Element host = fi.Host;
                            if (host != null)
                                nivel = host.LevelId;
                        }
                        catch { }
                    }
                }

                if (nivel != null && nivel != ElementId.InvalidElementId)
                    return BelravelIdInt(nivel);
            }
            catch { }

            // -1 is the sentinel for "unknown level", whether none was found or an exception was
            // thrown.
            return -1;
        }

        /// <summary>
        /// Decides whether an element lies on a level used by any of the given spaces, resolving
        /// the element's level with the same self/SuperComponent/Host fallback. Apart from the
        /// empty-input case, which returns false, every uncertain case returns true. That includes
        /// spaces without levels, an element with no resolvable level, and exceptions, so the
        /// filter only excludes elements known to be on another level.
        /// </summary>
        private static bool ElementoCompativelComNiveisDosSpacesSelecionados(Element e, List<Space> spaces)
        {
            try
            {
                if (e == null || spaces == null || spaces.Count == 0)
                    return false;

                // Levels are compared as BelravelIdInt values, so both sides must be converted the
                // same way.
                HashSet<int> niveis = new HashSet<int>(spaces
                    .Where(s => s != null && s.LevelId != ElementId.InvalidElementId)
                    .Select(s => BelravelIdInt(s.LevelId)));

                // None of the spaces has a level, so there is nothing to compare against and the
                // element is accepted.
                if (niveis.Count == 0)
                    return true;

                ElementId levelId = ElementId.InvalidElementId;

                try { levelId = e.LevelId; }
                catch { levelId = ElementId.InvalidElementId; }

                FamilyInstance fi = e as FamilyInstance;

                if ((levelId == null || levelId == ElementId.InvalidElementId) && fi != null)
                {
                    try
                    {
                        Element super = fi.SuperComponent;
                        if (super != null)
                            levelId = super.LevelId;
                    }
                    catch { }

                    if (levelId == null || levelId == ElementId.InvalidElementId)
                    {
                        try
                        {
                            Element host = fi.Host;
                            if (host != null)
                                levelId = host.LevelId;
                        }
                        catch { }
                    }
                }

                // Example: spaces on levels 311 and 512 give {311, 512}. An element whose
                // SuperComponent is on 512 passes, and one on 700 fails.
                if (levelId != null && levelId != ElementId.InvalidElementId)
                    return niveis.Contains(BelravelIdInt(levelId));

                // An element with no resolvable level is accepted, not rejected.
                return true;
            }
            catch
            {
                return true;
            }
        }


        /// <summary>
        /// Treats two panel names as the same when, after Normalizar, they are equal once spaces,
        /// hyphens and underscores are removed, ignoring case. A null or blank result on either
        /// side returns false, so two empty names never count as equivalent.
        /// </summary>
        private static bool NomesQdcEquivalentes(string a, string b)
        {
            try
            {
                string na = Normalizar(a ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);
                string nb = Normalizar(b ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);
                if (string.IsNullOrWhiteSpace(na) || string.IsNullOrWhiteSpace(nb))
                    return false;
                return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flags an element as a panel or distribution board when any panel keyword appears in its
        /// joined name, family/type and category text. Matching is by substring, so a word like
        /// "quadro" anywhere in the text is enough.
        /// </summary>
        private static bool IsQdcOuPainel(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                string risco = Normalizar(ObterNomeElemento(e) + " " + ObterFamiliaTipo(e) + " " + ObterCategoriaLegivel(e));

                return risco.Contains("qdc") ||
                       risco.Contains("quadro") ||
                       risco.Contains("painel") ||
                       risco.Contains("panel") ||
                       risco.Contains("switchboard") ||
                       risco.Contains("distribution board");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for elements whose text marks them as internal, non-listable modules. A
        /// null element also returns true, while an exception returns false.
        /// </summary>
        private static bool DispositivoInternoNaoListavel(Element e)
        {
            try
            {
                if (e == null)
                    return true;

                string risco = Normalizar(ObterNomeElemento(e) + " " + ObterFamiliaTipo(e) + " " + ObterCategoriaLegivel(e));

                // Several spellings of the same idea (with and without spaces or hyphens) are
                // listed so that one substring hit is enough, whatever the family naming style.
                if (risco.Contains("nao listavel") ||
                    risco.Contains("naolistavel") ||
                    risco.Contains("nao-listavel") ||
                    risco.Contains("modulo interno") ||
                    risco.Contains("modulo de tomada nao listavel") ||
                    risco.Contains("modulo de interruptor") ||
                    risco.Contains("modulo de tomada com interruptor") ||
                    risco.Contains("x.modulo") ||
                    risco.Contains("x modulo") ||
                    risco.Contains("xmodulo") ||
                    risco.Contains("internal module") ||
                    risco.Contains("not listable"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Picks a default load type from category and family/type text. The tests run in a fixed
        /// order: luminaire, outlet, switch/lighting device, power. For example, a type containing
        /// both "tomada" and "interruptor" yields "TUG", because the outlet test comes first.
        /// Anything unmatched also yields "TUG", while an exception yields an empty string.
        /// </summary>
        private static string SugerirUso(Element e)
        {
            try
            {
                string cat = Normalizar(ObterCategoriaLegivel(e));
                string tipo = Normalizar(ObterFamiliaTipo(e));

                // Luminaires are tested first, so a lighting fixture whose type also mentions an
                // outlet is still "Iluminação".
                if (cat.Contains("lighting fixture") || cat.Contains("lumin") || tipo.Contains("lumin"))
                    return "Iluminação";

                if (tipo.Contains("tomada") || tipo.Contains("outlet") || tipo.Contains("socket") || tipo.Contains("receptacle") || tipo.Contains("tug"))
                    return "TUG";

                // A "lighting device" category becomes "Comando" only if the type text did not
                // already match an outlet keyword.
                if (cat.Contains("lighting device") || tipo.Contains("interruptor") || tipo.Contains("switch"))
                    return "Comando";

                if (tipo.Contains("forca") || tipo.Contains("força") || tipo.Contains("tue"))
                    return "Força";

                return "TUG";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds which of the given spaces contains the element by trying four strategies in order,
        /// returning the first acceptable one. The order is the native Space of the instance, the
        /// space at its insertion point, the space at any interior point, and a unique space shared
        /// by its subcomponents. Returns null when every strategy fails or when inputs are empty.
        /// </summary>
        private static Space EncontrarSpaceDoElemento(List<Space> spaces, Element e)
        {
            try
            {
                if (spaces == null || spaces.Count == 0 || e == null)
                    return null;

                Space nativo = ObterSpaceNativoDoElemento(spaces, e);
                if (nativo != null)
                {
                    // A native space is accepted without a level check when the element has no
                    // point. Otherwise the point must be compatible with that space's level.
                    XYZ pNativo = ObterPontoElemento(e);
                    if (pNativo == null || PontoCompativelComNivelDoSpace(nativo, pNativo))
                        return nativo;
                }

                // Second strategy: the space that contains the element's own point, subject to the
                // same level check.
                XYZ p = ObterPontoElemento(e);
                Space found = EncontrarSpaceDoPonto(spaces, p);
                if (found != null)
                {
                    if (p == null || PontoCompativelComNivelDoSpace(found, p))
                        return found;
                }

                // Interior points are tried one by one. The level check uses the element's main
                // point rather than the candidate, so it rejects spaces on a different level even
                // when the candidate point falls inside them.
                foreach (XYZ candidato in ObterPontosInternosDoElemento(e))
                {
                    try
                    {
                        Space sCand = EncontrarSpaceDoPonto(spaces, candidato);
                        if (sCand != null)
                        {
                            XYZ pElemento = ObterPontoElemento(e);
                            if (pElemento == null || PontoCompativelComNivelDoSpace(sCand, pElemento))
                                return sCand;
                        }
                    }
                    catch
                    {
                    }
                }

                // Last strategy. Its result is returned as is, because
                // EncontrarSpacePelosSubcomponentesDoElemento already applies its own level
                // checks.
                Space spacePorSub = EncontrarSpacePelosSubcomponentesDoElemento(spaces, e);
                if (spacePorSub != null)
                    return spacePorSub;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Locates a space through the instance's nested subcomponents and returns it only when all
        /// subcomponents that could be placed agree on exactly one space. Each subcomponent tries
        /// its native space, then its point, then its interior points. For example, two modules
        /// both in space 900 return space 900, while modules in spaces 900 and 901 return null as
        /// ambiguous.
        /// </summary>
        private static Space EncontrarSpacePelosSubcomponentesDoElemento(List<Space> spaces, Element e)
        {
            try
            {
                if (spaces == null || spaces.Count == 0 || e == null)
                    return null;

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return null;

                ICollection<ElementId> subIds = null;
                try { subIds = fi.GetSubComponentIds(); }
                catch { subIds = null; }

                if (subIds == null || subIds.Count == 0)
                    return null;

                List<Space> encontrados = new List<Space>();

                foreach (ElementId subId in subIds)
                {
                    try
                    {
                        Element sub = e.Document.GetElement(subId);
                        if (sub == null)
                            continue;

                        // The native lookup may itself climb to the parent through SuperComponent,
                        // so a subcomponent can resolve to the parent's native space.
                        Space sp = ObterSpaceNativoDoElemento(spaces, sub);
                        if (sp == null)
                        {
                            XYZ pSub = ObterPontoElemento(sub);
                            sp = EncontrarSpaceDoPonto(spaces, pSub);
                            // A point-based match is discarded when the point does not fit the
                            // space's level, so the interior-point search below still runs.
                            if (sp != null && pSub != null && !PontoCompativelComNivelDoSpace(sp, pSub))
                                sp = null;
                        }

                        if (sp == null)
                        {
                            foreach (XYZ candidato in ObterPontosInternosDoElemento(sub))
                            {
                                try
                                {
                                    Space sCand = EncontrarSpaceDoPonto(spaces, candidato);
                                    if (sCand == null)
                                        continue;
                                    // Here each interior candidate is checked against its own
                                    // level, unlike the loop in EncontrarSpaceDoElemento.
                                    if (!PontoCompativelComNivelDoSpace(sCand, candidato))
                                        continue;
                                    sp = sCand;
                                    break;
                                }
                                catch
                                {
                                }
                            }
                        }

                        if (sp == null)
                            continue;

                        // Spaces are deduplicated by BelravelIdInt, so several subcomponents in
                        // the same space count once toward the single-space rule.
                        bool jaExiste = encontrados.Any(x => x != null && BelravelIdInt(x.Id) == BelravelIdInt(sp.Id));
                        if (!jaExiste)
                            encontrados.Add(sp);
                    }
                    catch
                    {
                    }
                }

                // Zero or more than one distinct space returns null.
                if (encontrados.Count == 1)
                    return encontrados[0];
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads the space the instance itself reports and returns it only if it is one of the
        /// given spaces, matched by BelravelIdInt. Candidates come from the "Space" property and
        /// from a get_Space(Phase) method called once per phase in the document, both found by
        /// reflection. A space reported by the SuperComponent, resolved recursively, takes priority
        /// over the instance's own candidates.
        /// </summary>
        private static Space ObterSpaceNativoDoElemento(List<Space> spaces, Element e)
        {
            try
            {
                if (spaces == null || spaces.Count == 0 || e == null)
                    return null;

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return null;

                List<ElementId> candidatosIds = new List<ElementId>();

                try
                {
                    // Reflection lets the lookup succeed whenever the runtime type exposes a
                    // "Space" property. Any failure just leaves the candidate list empty.
                    PropertyInfo pi = fi.GetType().GetProperty("Space");
                    if (pi != null)
                    {
                        Element spEl = pi.GetValue(fi, null) as Element;
                        if (spEl != null && spEl.Id != ElementId.InvalidElementId)
                            candidatosIds.Add(spEl.Id);
                    }
                }
                catch
                {
                }

                try
                {
                    Document doc = e.Document;
                    if (doc != null)
                    {
                        // Selects only a get_Space overload that takes exactly one Phase argument,
                        // so other members with the same name are not invoked.
                        MethodInfo mi = fi.GetType().GetMethods().FirstOrDefault(x =>
                        {
                            try
                            {
                                if (x == null || x.Name != "get_Space")
                                    return false;

                                ParameterInfo[] ps = x.GetParameters();
                                return ps != null && ps.Length == 1 && ps[0].ParameterType == typeof(Phase);
                            }
                            catch
                            {
                                return false;
                            }
                        });

                        if (mi != null)
                        {
                            // Every phase in the document is queried, because an instance can
                            // report a different space in each phase.
                            List<Phase> fases = new FilteredElementCollector(doc)
                                .OfClass(typeof(Phase))
                                .Cast<Phase>()
                                .ToList();

                            foreach (Phase ph in fases)
                            {
                                try
                                {
                                    object retObj = mi.Invoke(fi, new object[] { ph });
                                    Element spElem = retObj as Element;
                                    // Duplicate space ids from different phases are added once,
                                    // compared by BelravelIdInt.
                                    if (spElem != null && spElem.Id != ElementId.InvalidElementId && !candidatosIds.Any(x => BelravelIdInt(x) == BelravelIdInt(spElem.Id)))
                                        candidatosIds.Add(spElem.Id);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // The parent is resolved before the instance's own candidates. The recursion
                    // climbs the whole SuperComponent chain, so the outermost instance that
                    // resolves to a listed space wins.
                    FamilyInstance parent = fi.SuperComponent as FamilyInstance;
                    if (parent != null)
                    {
                        Space parentSpace = ObterSpaceNativoDoElemento(spaces, parent);
                        if (parentSpace != null)
                            return parentSpace;
                    }
                }
                catch
                {
                }

                // Candidates are tried in insertion order, with the property result first and then
                // the per-phase results. Spaces not in the given list are ignored.
                foreach (ElementId sid in candidatosIds)
                {
                    try
                    {
                        Space sp = spaces.FirstOrDefault(s => s != null && BelravelIdInt(s.Id) == BelravelIdInt(sid));
                        if (sp != null)
                            return sp;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
