/*
 * Writes the circuit data held in a CircuitarDispositivoItem into the parameters of Revit
 * elements, and wraps the space-selection step of the same command.
 * AplicarDadosCircuitacaoNoElemento picks one of three paths from the normalized circuit function:
 * socket ("tomada"), command ("comando"), or a general package for everything else. The socket and
 * command paths hand off to AplicarDadosTomadaInterruptorParteTomada and
 * AplicarDadosTomadaInterruptorParteComando. Those two list "Tomada_"- or "Interruptor_"-prefixed
 * parameter names ahead of generic ones, and the command part may also fill switch-like
 * subcomponents. Every writer receives the same okParams/falhaParams by ref, so one caller's
 * totals accumulate across all elements and calls. SelecionarAmbientes lets a user cancellation
 * propagate and turns any other failure into an empty list.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace EvviLin.Commands
{
    // Assistente de circuitação por ambientes.
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        #region Aplicação dos dados nos dispositivos

        /// <summary>
        /// Entry point for one element and one item. It may change the item: an empty Descricao is
        /// filled here and stays filled afterwards, and IdComando is blanked only for the duration
        /// of the command path. The ref counters are never reset here; each helper adds to them, so
        /// the caller sees totals over every element it processes.
        /// </summary>
        private static void AplicarDadosCircuitacaoNoElemento(
            Element e,
            CircuitarDispositivoItem item,
            ref int okParams,
            ref int falhaParams)
        {
            // A null element or item returns before any counter changes, so it is counted neither
            // as success nor as failure.
            if (e == null || item == null)
                return;

            // Preenche a Descrição do Circuito para uso nas etiquetas de propriedades
            string circuitoDescricaoEtiqueta = MontarDescricaoCircuitoParaPainel(item);
            // The built panel description is copied into the item only when the item has none, so
            // a description the user typed is never replaced. All later writes of Descricao,
            // including the socket and command parts, see this filled value.
            if (string.IsNullOrWhiteSpace(item.Descricao) &&
                !string.IsNullOrWhiteSpace(circuitoDescricaoEtiqueta))
            {
                item.Descricao = circuitoDescricaoEtiqueta;
            }

            // The normalized function is compared with the exact literals "tomada" and "comando"
            // below. Any other value, including null or empty, falls through to the general
            // package at the end of the method.
            string funcaoCircuito = Normalizar(item.FuncaoCircuito);

            if (funcaoCircuito == "tomada")
            {
                // Tomada separada também é um módulo físico.
                // Sempre tenta gravar na tomada principal e também no próprio elemento usado.
                Element tomadaPrincipal = ObterElementoPrincipalDoModulo(e.Document, item, e);

                // When the module's principal element is found, the socket fields go to it first,
                // so the physical module carries the data even if e is only a visual or nested
                // part.
                if (tomadaPrincipal != null)
                {
                    AplicarDadosTomadaInterruptorParteTomada(
                        tomadaPrincipal,
                        item,
                        ref okParams,
                        ref falhaParams);

                    // The second write targets e itself and is skipped when e is the principal.
                    // Without this check the same element would be written twice and its counters
                    // bumped twice.
                    if (BelravelIdInt(tomadaPrincipal.Id) != BelravelIdInt(e.Id))
                    {
                        AplicarDadosTomadaInterruptorParteTomada(
                            e,
                            item,
                            ref okParams,
                            ref falhaParams);
                    }
                }
                else
                {
                    // With no principal module found, e is the only element that receives the
                    // socket fields.
                    AplicarDadosTomadaInterruptorParteTomada(
                        e,
                        item,
                        ref okParams,
                        ref falhaParams);
                }

                // The socket path ends here, so none of the general-package parameters below are
                // written to sockets.
                return;
            }

            if (funcaoCircuito == "comando")
            {
                // An item is nested when it records a principal id greater than zero that differs
                // from its own element id. Example: ElementoPrincipalIdInt 1200 and ElementIdInt
                // 1350 give true, while 0 and 1350 give false.
                bool nestedComandoItem = false;
                try
                {
                    nestedComandoItem =
                        item.ElementoPrincipalIdInt > 0 &&
                        item.ElementoPrincipalIdInt != item.ElementIdInt;
                }
                catch
                {
                    // If reading either id throws, the item is treated as not nested and takes the
                    // normal command path.
                    nestedComandoItem = false;
                }

                if (nestedComandoItem)
                {
                    // Comando dimerizador/autônomo que pertence a um módulo físico.
                    Element comandoPrincipalNested = ObterElementoPrincipalDoModulo(
                        e.Document,
                        item,
                        e);

                    // The original IdComando is kept so it can be restored. While it is blank, the
                    // block in AplicarDadosTomadaInterruptorParteComando that writes the
                    // "Interruptor_ID do comando" family of names is skipped.
                    string idComandoItemNested = item.IdComando ?? string.Empty;
                    item.IdComando = string.Empty;

                    try
                    {
                        // The nested command itself, not its principal, receives the full command
                        // part, including ambient and subcomponent handling.
                        AplicarDadosTomadaInterruptorParteComando(
                            e,
                            item,
                            ref okParams,
                            ref falhaParams);
                    }
                    finally
                    {
                        // Restoring in finally means the item keeps its IdComando even if the
                        // command part throws. Without this, later steps that read the item would
                        // see it blank.
                        item.IdComando = idComandoItemNested;
                    }

                    try
                    {
                        // The principal gets its own reduced write only when it exists and is a
                        // different element; otherwise e has already been filled above.
                        if (comandoPrincipalNested != null &&
                            BelravelIdInt(comandoPrincipalNested.Id) != BelravelIdInt(e.Id))
                        {
                            // A blank use falls back to the fixed label "Iluminação
                            // (Residencial)", so the principal's load classification is still set.
                            string usoParaPrincipalNested =
                                string.IsNullOrWhiteSpace(item.Uso) ? "Iluminação (Residencial)" : item.Uso;

                            // The "interruptor" filter restricts the classification to ElementId
                            // parameters whose normalized name contains "interruptor", so the
                            // socket-side classification on the same module stays untouched.
                            AplicarClassificacaoCargaComFiltro(
                                comandoPrincipalNested,
                                usoParaPrincipalNested,
                                "interruptor",
                                ref okParams,
                                ref falhaParams);

                            // Only "Interruptor_"-prefixed names are listed for the principal. Its
                            // generic and "Tomada_" parameters keep whatever the socket part
                            // wrote. Room, description and command id are not written to the
                            // principal on this path.
                            AplicarParametroTexto(
                                comandoPrincipalNested,
                                new[]
                                {
                                    "Interruptor_Tipo de Carga",
                                    "Interruptor_Tipo da Carga",
                                    "Interruptor_Load Classification",
                                    "Interruptor_Load Type",
                                    "Interruptor_Uso",
                                    "Interruptor_Use"
                                },
                                usoParaPrincipalNested,
                                ref okParams,
                                ref falhaParams);
                            // The circuit number goes only to the switch side of the principal
                            // module.
                            AplicarParametroTexto(
                                comandoPrincipalNested,
                                new[]
                                {
                                    "Interruptor_Número do Circuito",
                                    "Interruptor_Numero do Circuito",
                                    "Interruptor_Circuito",
                                    "Interruptor_Circuit Number",
                                    "Interruptor_Circuit"
                                },
                                item.Circuito,
                                ref okParams,
                                ref falhaParams);
                            // The panel (QDC) goes only to the switch side of the principal.
                            AplicarParametroTexto(
                                comandoPrincipalNested,
                                new[]
                                {
                                    "Interruptor_QDC",
                                    "Interruptor_Quadro",
                                    "Interruptor_Painel",
                                    "Interruptor_Panel"
                                },
                                item.Qdc,
                                ref okParams,
                                ref falhaParams);
                            // The phase goes only to the switch side of the principal.
                            AplicarParametroTexto(
                                comandoPrincipalNested,
                                new[]
                                {
                                    "Interruptor_Fase",
                                    "Interruptor_Fases",
                                    "Interruptor_Phase",
                                    "Interruptor_Phases"
                                },
                                item.Fase,
                                ref okParams,
                                ref falhaParams);
                            // Voltage is written with unit "V". The principal gets no phase count,
                            // power or power factor on this path.
                            AplicarParametroNumeroOuTexto(
                                comandoPrincipalNested,
                                new[]
                                {
                                    "Interruptor_Tensão",
                                    "Interruptor_Tensao",
                                    "Interruptor_Voltage",
                                    "Interruptor_Volts"
                                },
                                item.Tensao,
                                "V",
                                ref okParams,
                                ref falhaParams);
                        }
                    }
                    catch
                    {
                    }

                    // Any exception from the principal writes is swallowed above. Counters may
                    // already hold part of the work and no failure is added; the method still
                    // returns here, so the general package is never applied to command items.
                    return;
                }

                // Comando normal/visual: preenche o próprio comando/interruptor.
                // Se existir módulo físico pai, preenche o pai no lugar do próprio comando.
                // Isso é essencial para a tabela conseguir ler Interruptor_...
                string idComandoItem = item.IdComando ?? string.Empty;
                // The command id is blanked for the same reason as in the nested branch: the
                // switch part must not receive the "Interruptor_ID" write from this item.
                item.IdComando = string.Empty;

                try
                {
                    // The principal lookup sits inside the try so that a throw here still restores
                    // IdComando in finally.
                    Element comandoPrincipal = ObterElementoPrincipalDoModulo(
                        e.Document,
                        item,
                        e);

                    // When a distinct parent module exists, only the parent is filled and e is
                    // left as it was, so the "Interruptor_" fields read by the table live on the
                    // physical module.
                    if (comandoPrincipal != null &&
                        BelravelIdInt(comandoPrincipal.Id) != BelravelIdInt(e.Id))
                    {
                        AplicarDadosTomadaInterruptorParteComando(
                            comandoPrincipal,
                            item,
                            ref okParams,
                            ref falhaParams);

                        // Returning here still runs the finally below, so the id is restored on
                        // both branches.
                        return;
                    }

                    // Reached when there is no parent, or when the parent is e itself; e is then
                    // filled directly.
                    AplicarDadosTomadaInterruptorParteComando(
                        e,
                        item,
                        ref okParams,
                        ref falhaParams);
                }
                finally
                {
                    // Restores the id saved before blanking, which is an empty string if it was
                    // null originally.
                    item.IdComando = idComandoItem;
                }

                // The command path ends here and does not fall into the general package.
                return;
            }

            // Itens que não são tomada/interruptor/comando: preenche o elemento atual com o pacote geral.
            AplicarParametroTexto(
                e,
                new[]
                {
                    "BELRAVEL_Ambiente",
                    "V8_Ambiente",
                    "Ambiente",
                    "Nome do Ambiente",
                    "Room",
                    "Room Name",
                    "Space",
                    "Space Name"
                },
                item.Ambiente,
                ref okParams,
                ref falhaParams);

            // The general path uses the unfiltered classification writer with the raw Uso, unlike
            // the socket and command parts, which use filtered writers and default labels.
            AplicarClassificacaoCarga(
                e,
                item.Uso,
                ref okParams,
                ref falhaParams);

            // The use text is written as-is. There is no "TUG" or "Comando" default here, so a
            // blank Uso is passed through unchanged.
            AplicarParametroTexto(
                e,
                new[]
                {
                    "BELRAVEL_Tipo_Carga",
                    "V8_Tipo_Carga",
                    "Uso",
                    "Use",
                    "Utilização",
                    "Utilizacao",
                    "Service Type",
                    "Load Type"
                },
                item.Uso,
                ref okParams,
                ref falhaParams);

            // Circuit number: the BELRAVEL_ and V8_ names come first, then Portuguese and English
            // generic names.
            AplicarParametroTexto(
                e,
                new[]
                {
                    "BELRAVEL_Numero_Circuito",
                    "V8_Numero_Circuito",
                    "Número do Circuito",
                    "Numero do Circuito",
                    "Nº Circuito",
                    "N° Circuito",
                    "Circuit Number",
                    "Circuito",
                    "Circuit Name"
                },
                item.Circuito,
                ref okParams,
                ref falhaParams);

            // The panel list is broader than in the socket and command parts. It also includes
            // "Distribution Board", "Board" and "Source Panel".
            AplicarParametroTexto(
                e,
                new[]
                {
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
                    "Source Panel"
                },
                item.Qdc,
                ref okParams,
                ref falhaParams);

            // Phase text, written as stored in the item, with no inference.
            AplicarParametroTexto(
                e,
                new[]
                {
                    "BELRAVEL_Fase",
                    "V8_Fase",
                    "Fase",
                    "Fases",
                    "Phase",
                    "Phases"
                },
                item.Fase,
                ref okParams,
                ref falhaParams);

            // This may write the description filled from MontarDescricaoCircuitoParaPainel at the
            // top of the method. The list also covers comment and notes fields, so elements
            // without a dedicated description parameter still receive it.
            AplicarParametroTexto(
                e,
                new[]
                {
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
                    "Notes"
                },
                item.Descricao,
                ref okParams,
                ref falhaParams);

            // Computed once because the same check gates both the power and the power-factor
            // writes below.
            bool itemEhInterruptorSimples =
                ItemEhInterruptorSimples(item);

            // AplicarIdComando is skipped when the item is lighting or a lighting command. Other
            // general items, such as equipment, still get it.
            if (!(ItemEhIluminacao(item) ||
                  ItemEhComandoDeIluminacao(item)))
            {
                AplicarIdComando(
                    e,
                    item,
                    ref okParams,
                    ref falhaParams);
            }

            // Simple switches carry no load of their own, so their apparent power is not written.
            if (!itemEhInterruptorSimples)
            {
                // Apparent power uses unit "VA". The list includes "Tomada 1_" and "Tomada 2_"
                // names, so double-socket families also match on this general path.
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "BELRAVEL_Potencia_VA",
                        "V8_Potencia_VA",
                        "Potência VA",
                        "Potencia VA",
                        "Potência aparente",
                        "Potencia aparente",
                        "Carga aparente",
                        "Tomada 1_Potência Aparente",
                        "Tomada 1_Potencia Aparente",
                        "Tomada 2_Potência Aparente",
                        "Tomada 2_Potencia Aparente",
                        "Potência Aparente (VA)",
                        "Potencia Aparente (VA)",
                        "Power VA",
                        "Apparent Load",
                        "Apparent Power",
                        "Apparent VA",
                        "VA"
                    },
                    item.PotenciaVa,
                    "VA",
                    ref okParams,
                    ref falhaParams);
            }

            // Voltage is written for every general item, simple switches included, with unit "V".
            AplicarParametroNumeroOuTexto(
                e,
                new[]
                {
                    "BELRAVEL_Tensao",
                    "V8_Tensao",
                    "Tensão",
                    "Tensao",
                    "Voltagem",
                    "Voltage",
                    "Volts",
                    "Tomada 1_Tensão",
                    "Tomada 1_Tensao",
                    "Tomada 2_Tensão",
                    "Tomada 2_Tensao"
                },
                item.Tensao,
                "V",
                ref okParams,
                ref falhaParams);

            // Power factor is also skipped for simple switches.
            if (!itemEhInterruptorSimples)
            {
                // An empty unit string is passed because power factor is a plain number with no
                // unit suffix.
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "BELRAVEL_Fator_Potencia",
                        "V8_Fator_Potencia",
                        "Fator de Potência",
                        "Fator de Potencia",
                        "Tomada 1_Fator de Potência",
                        "Tomada 1_Fator de Potencia",
                        "Tomada 2_Fator de Potência",
                        "Tomada 2_Fator de Potencia",
                        "FP",
                        "Power Factor",
                        "PF"
                    },
                    item.FatorPotencia,
                    string.Empty,
                    ref okParams,
                    ref falhaParams);
            }
        }

        /// <summary>
        /// Writes the socket half of a module into e. Every generic name is preceded by
        /// "Tomada_"-prefixed names, and the number of phases is derived from Fase and Tensao by
        /// InferirNumeroFasesCircuito. Any exception aborts the remaining writes and adds one
        /// failure; writes already made stay in place.
        /// </summary>
        private static void AplicarDadosTomadaInterruptorParteTomada(
            Element e,
            CircuitarDispositivoItem item,
            ref int okParams,
            ref int falhaParams)
        {
            // A single try covers every write, so a throw in the middle skips every later field
            // for this element.
            try
            {
                // Null inputs return without counting, matching the guard in the caller.
                if (e == null || item == null)
                    return;

                // A blank use defaults to "TUG".
                string usoTomada = string.IsNullOrWhiteSpace(item.Uso)
                    ? "TUG"
                    : item.Uso;

                // The normalized form is used only for the checks below. The value actually
                // written is usoTomada, with its original spelling.
                string usoNorm = Normalizar(usoTomada);

                // Tomada fica como TUG. Iluminação nunca deve aparecer como carga de tomada.
                if (usoNorm.Contains("ilumin") || usoNorm.Contains("comando"))
                {
                    // Example: a use whose normalized text contains "ilumin" or "comando" is
                    // replaced by "TUG", so a socket is never classified as lighting or command
                    // load.
                    usoTomada = "TUG";
                }

                // Campos comuns
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "BELRAVEL_Ambiente",
                        "V8_Ambiente",
                        "Ambiente",
                        "Nome do Ambiente",
                        "Room",
                        "Room Name",
                        "Space",
                        "Space Name"
                    },
                    item.Ambiente,
                    ref okParams,
                    ref falhaParams);

                // Only ElementId parameters whose normalized name contains "tomada" get the
                // classification, leaving the switch half's classification on the same module
                // alone.
                AplicarClassificacaoCargaComFiltro(
                    e,
                    usoTomada,
                    "tomada",
                    ref okParams,
                    ref falhaParams);

                // The "Tomada_" names come before the generic ones for the load type, and the
                // written value is the corrected usoTomada, not item.Uso.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Tomada_Tipo de Carga",
                        "Tomada_Tipo da Carga",
                        "Tomada_Load Classification",
                        "Tomada_Load Type",
                        "Tomada_Uso",
                        "Tomada_Use",
                        "BELRAVEL_Tipo_Carga",
                        "V8_Tipo_Carga",
                        "Tipo de Carga",
                        "Tipo Carga",
                        "Tipo da Carga",
                        "Uso",
                        "Use",
                        "Load Classification",
                        "Load Type"
                    },
                    usoTomada,
                    ref okParams,
                    ref falhaParams);

                // Circuit number on the socket side, prefixed names first.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Tomada_Número do Circuito",
                        "Tomada_Numero do Circuito",
                        "Tomada_Circuito",
                        "Tomada_Circuit Number",
                        "Tomada_Circuit",
                        "BELRAVEL_Numero_Circuito",
                        "V8_Numero_Circuito",
                        "Número do Circuito",
                        "Numero do Circuito",
                        "Nº Circuito",
                        "N° Circuito",
                        "Circuit Number",
                        "Circuito",
                        "Circuit"
                    },
                    item.Circuito,
                    ref okParams,
                    ref falhaParams);

                // Panel (QDC) on the socket side, prefixed names first.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Tomada_QDC",
                        "Tomada_Quadro",
                        "Tomada_Painel",
                        "Tomada_Panel",
                        "BELRAVEL_QDC",
                        "V8_QDC",
                        "QDC",
                        "Quadro",
                        "Painel",
                        "Panel",
                        "Panel Name"
                    },
                    item.Qdc,
                    ref okParams,
                    ref falhaParams);

                // Phase text on the socket side, prefixed names first.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Tomada_Fase",
                        "Tomada_Fases",
                        "Tomada_Phase",
                        "Tomada_Phases",
                        "BELRAVEL_Fase",
                        "V8_Fase",
                        "Fase",
                        "Fases",
                        "Phase",
                        "Phases"
                    },
                    item.Fase,
                    ref okParams,
                    ref falhaParams);

                // The description written here is the one possibly filled by
                // AplicarDadosCircuitacaoNoElemento before this call.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Tomada_Descrição",
                        "Tomada_Descricao",
                        "Tomada_Description",
                        "Tomada_Comments",
                        "BELRAVEL_Descricao_Circuito",
                        "V8_Descricao_Circuito",
                        "Descrição",
                        "Descricao",
                        "Description",
                        "Comments"
                    },
                    item.Descricao,
                    ref okParams,
                    ref falhaParams);

                // Chaves específicas da tomada. Evita sobrescrever parâmetros de carga/gabinete da outra parte.
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Tomada_Nº de Fases",
                        "Tomada_N° de Fases",
                        "Tomada_Numero de Fases",
                        "Tomada_Número de Fases",
                        "Tomada_Number of Phases",
                        "Tomada_Poles",
                        "Nº de Fases",
                        "N° de Fases",
                        "Número de Fases",
                        "Numero de Fases",
                        "Number of Phases",
                        "Poles"
                    },
                    InferirNumeroFasesCircuito(item.Fase, item.Tensao),
                    string.Empty,
                    ref okParams,
                    ref falhaParams);

                // Socket voltage, written with unit "V".
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Tomada_Tensão",
                        "Tomada_Tensao",
                        "Tomada_Voltage",
                        "Tomada_Volts",
                        "BELRAVEL_Tensao",
                        "V8_Tensao",
                        "Tensão",
                        "Tensao",
                        "Voltage",
                        "Volts"
                    },
                    item.Tensao,
                    "V",
                    ref okParams,
                    ref falhaParams);

                // Apparent power is written here for sockets, with unit "VA".
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Tomada_Potência Aparente",
                        "Tomada_Potencia Aparente",
                        "Tomada_Carga Aparente",
                        "Tomada_Apparent Load",
                        "Tomada_Apparent Power",
                        "Tomada_Potência",
                        "Tomada_Potencia",
                        "BELRAVEL_Potencia_VA",
                        "V8_Potencia_VA",
                        "Potência VA",
                        "Potencia VA",
                        "Potência aparente",
                        "Potencia aparente",
                        "Carga aparente",
                        "Power VA",
                        "Apparent Load",
                        "Apparent Power",
                        "VA"
                    },
                    item.PotenciaVa,
                    "VA",
                    ref okParams,
                    ref falhaParams);

                // Socket power factor, with an empty unit because it has none.
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Tomada_Fator de Potência",
                        "Tomada_Fator de Potencia",
                        "Tomada_Power Factor",
                        "Tomada_FP",
                        "Tomada_PF",
                        "BELRAVEL_Fator_Potencia",
                        "V8_Fator_Potencia",
                        "Fator de Potência",
                        "Fator de Potencia",
                        "FP",
                        "Power Factor",
                        "PF"
                    },
                    item.FatorPotencia,
                    string.Empty,
                    ref okParams,
                    ref falhaParams);
            }
            catch
            {
                // One failure is counted per aborted call, however many fields were left
                // unwritten.
                falhaParams++;
            }
        }

        /// <summary>
        /// Copies command data into the subcomponents of a family instance, but only into those
        /// that look like switches and not sockets. Sub-elements use unprefixed names because each
        /// is its own element. Errors are swallowed at every level and are never counted as
        /// failures.
        /// </summary>
        private static void AplicarDadosComandoEmSubcomponentes(
            Element e,
            CircuitarDispositivoItem item,
            string usoComando,
            ref int okParams,
            ref int falhaParams)
        {
            try
            {
                if (e == null || item == null)
                    return;

                // Only family instances have subcomponents; any other element returns silently.
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return;

                ICollection<ElementId> subCompIds = null;
                try
                {
                    // If the subcomponent query throws, it is treated the same as having no
                    // subcomponents.
                    subCompIds = fi.GetSubComponentIds();
                }
                catch
                {
                    subCompIds = null;
                }

                if (subCompIds == null)
                    return;

                foreach (ElementId subId in subCompIds)
                {
                    // Each subcomponent has its own try, so one failing sub does not stop the
                    // others.
                    try
                    {
                        Element sub = e.Document.GetElement(subId);
                        // An id that no longer resolves to an element is skipped.
                        if (sub == null)
                            continue;

                        // Name, family/type and category are joined with spaces into one
                        // normalized text, so a keyword in any of them counts.
                        string subIdent = Normalizar(
                            ObterNomeElemento(sub) + " " +
                            ObterFamiliaTipo(sub) + " " +
                            ObterCategoriaLegivel(sub));

                        // English and Portuguese keywords mark a switch or command subpart.
                        bool subInterruptor =
                            subIdent.Contains("interruptor") ||
                            subIdent.Contains("tecla") ||
                            subIdent.Contains("switch") ||
                            subIdent.Contains("command");

                        // English and Portuguese keywords mark a socket subpart.
                        bool subTomada =
                            subIdent.Contains("tomada") ||
                            subIdent.Contains("outlet") ||
                            subIdent.Contains("socket") ||
                            subIdent.Contains("receptacle");

                        // A subpart is written only when it matches a switch term and no socket
                        // term. Example: a sub whose identity text contains both "interruptor" and
                        // "tomada" is skipped.
                        if (!subInterruptor || subTomada)
                            continue;

                        // Preenche uma subparte APENAS se for realmente interruptor/comando.
                        AplicarClassificacaoCarga(
                            sub,
                            usoComando,
                            ref okParams,
                            ref falhaParams);

                        // The use given by the caller, already defaulted to "Comando" when blank,
                        // is written as the load type.
                        AplicarParametroTexto(
                            sub,
                            new[]
                            {
                                "Tipo de Carga",
                                "Tipo da Carga",
                                "Load Classification",
                                "Load Type",
                                "Uso",
                                "Use"
                            },
                            usoComando,
                            ref okParams,
                            ref falhaParams);

                        // The command id goes onto the switch subpart itself.
                        AplicarIdComando(
                            sub,
                            item,
                            ref okParams,
                            ref falhaParams);

                        // Circuit number for the subpart, unprefixed names only.
                        AplicarParametroTexto(
                            sub,
                            new[]
                            {
                                "Número do circuito",
                                "Numero do circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuito",
                                "Circuit"
                            },
                            item.Circuito,
                            ref okParams,
                            ref falhaParams);

                        // Panel for the subpart; the list includes "Source Panel".
                        AplicarParametroTexto(
                            sub,
                            new[]
                            {
                                "Painel",
                                "Panel",
                                "Panel Name",
                                "QDC",
                                "Quadro",
                                "Source Panel"
                            },
                            item.Qdc,
                            ref okParams,
                            ref falhaParams);

                        // Phase text for the subpart.
                        AplicarParametroTexto(
                            sub,
                            new[]
                            {
                                "Fase",
                                "Fases",
                                "Phase",
                                "Phases"
                            },
                            item.Fase,
                            ref okParams,
                            ref falhaParams);

                        // Description for the subpart, including comment fields.
                        AplicarParametroTexto(
                            sub,
                            new[]
                            {
                                "Descrição",
                                "Descricao",
                                "Description",
                                "Comments",
                                "Comentários",
                                "Comentarios"
                            },
                            item.Descricao,
                            ref okParams,
                            ref falhaParams);

                        // The phase count is inferred from the item's phase and voltage, with no
                        // unit.
                        AplicarParametroNumeroOuTexto(
                            sub,
                            new[]
                            {
                                "Nº de Fases",
                                "N° de Fases",
                                "Numero de Fases",
                                "Número de Fases",
                                "Number of Phases",
                                "Poles"
                            },
                            InferirNumeroFasesCircuito(item.Fase, item.Tensao),
                            string.Empty,
                            ref okParams,
                            ref falhaParams);

                        // Voltage for the subpart, with unit "V".
                        AplicarParametroNumeroOuTexto(
                            sub,
                            new[]
                            {
                                "Tensão",
                                "Tensao",
                                "Voltage",
                                "Volts"
                            },
                            item.Tensao,
                            "V",
                            ref okParams,
                            ref falhaParams);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the switch half of a module into e, listing "Interruptor_"-prefixed names ahead
        /// of generic ones, and may then fill e's switch subcomponents. A blank use defaults to
        /// "Comando". Any exception stops the remaining writes and adds one failure.
        /// </summary>
        private static void AplicarDadosTomadaInterruptorParteComando(
            Element e,
            CircuitarDispositivoItem item,
            ref int okParams,
            ref int falhaParams)
        {
            try
            {
                if (e == null || item == null)
                    return;

                // The defaulted use feeds both the classification and the load-type text, and is
                // passed on to the subcomponents.
                string usoComando = string.IsNullOrWhiteSpace(item.Uso)
                    ? "Comando"
                    : item.Uso;

                // The switch part writes the room; the reduced principal write in the nested
                // branch does not.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "BELRAVEL_Ambiente",
                        "V8_Ambiente",
                        "Ambiente",
                        "Nome do Ambiente",
                        "Room",
                        "Room Name",
                        "Space",
                        "Space Name"
                    },
                    item.Ambiente,
                    ref okParams,
                    ref falhaParams);

                // The dedicated ID names are written only when the item has a command id. On the
                // command paths of AplicarDadosCircuitacaoNoElemento the id is blanked before this
                // call, so there this block does nothing.
                if (!string.IsNullOrWhiteSpace(item.IdComando))
                {
                    AplicarParametroTexto(
                        e,
                        new[]
                        {
                            "Interruptor_ID do comando",
                            "Interruptor_Id do comando",
                            "Interruptor_ID Comando",
                            "Interruptor_ID da tecla",
                            "Interruptor_Tecla ID",
                            "Interruptor_ID do interruptor",
                            "Interruptor_Switch ID",
                            "Interruptor_Command ID",
                            "Interruptor_Control ID"
                        },
                        item.IdComando,
                        ref okParams,
                        ref falhaParams);
                }

                // Somente a parte do interruptor recebe ID Comando.
                // A tomada não pode receber a mesma numeração.
                AplicarIdComando(
                    e,
                    item,
                    ref okParams,
                    ref falhaParams);

                // Classification is limited to ElementId parameters whose normalized name contains
                // "interruptor".
                AplicarClassificacaoCargaComFiltro(
                    e,
                    usoComando,
                    "interruptor",
                    ref okParams,
                    ref falhaParams);

                // Load type on the switch side: "Interruptor_" names first, then generic names.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Tipo de Carga",
                        "Interruptor_Tipo da Carga",
                        "Interruptor_Load Classification",
                        "Interruptor_Load Type",
                        "Interruptor_Uso",
                        "Interruptor_Use",
                        "BELRAVEL_Tipo_Carga",
                        "V8_Tipo_Carga",
                        "Tipo de Carga",
                        "Tipo Carga",
                        "Tipo da Carga",
                        "Uso",
                        "Use",
                        "Load Classification",
                        "Load Type"
                    },
                    usoComando,
                    ref okParams,
                    ref falhaParams);

                // Circuit number on the switch side.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Número do Circuito",
                        "Interruptor_Numero do Circuito",
                        "Interruptor_Circuito",
                        "Interruptor_Circuit Number",
                        "Interruptor_Circuit",
                        "BELRAVEL_Numero_Circuito",
                        "V8_Numero_Circuito",
                        "Número do Circuito",
                        "Numero do Circuito",
                        "Nº Circuito",
                        "N° Circuito",
                        "Circuit Number",
                        "Circuito",
                        "Circuit"
                    },
                    item.Circuito,
                    ref okParams,
                    ref falhaParams);

                // Panel on the switch side.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Interruptor_QDC",
                        "Interruptor_Quadro",
                        "Interruptor_Painel",
                        "Interruptor_Panel",
                        "BELRAVEL_QDC",
                        "V8_QDC",
                        "QDC",
                        "Quadro",
                        "Painel",
                        "Panel",
                        "Panel Name"
                    },
                    item.Qdc,
                    ref okParams,
                    ref falhaParams);

                // Phase text on the switch side.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Fase",
                        "Interruptor_Fases",
                        "Interruptor_Phase",
                        "Interruptor_Phases",
                        "BELRAVEL_Fase",
                        "V8_Fase",
                        "Fase",
                        "Fases",
                        "Phase",
                        "Phases"
                    },
                    item.Fase,
                    ref okParams,
                    ref falhaParams);

                // Description on the switch side.
                AplicarParametroTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Descrição",
                        "Interruptor_Descricao",
                        "Interruptor_Description",
                        "Interruptor_Comments",
                        "BELRAVEL_Descricao_Circuito",
                        "V8_Descricao_Circuito",
                        "Descrição",
                        "Descricao",
                        "Description",
                        "Comments"
                    },
                    item.Descricao,
                    ref okParams,
                    ref falhaParams);

                // Phase count inferred from Fase and Tensao, written with no unit.
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Nº de Fases",
                        "Interruptor_N° de Fases",
                        "Interruptor_Numero de Fases",
                        "Interruptor_Número de Fases",
                        "Interruptor_Number of Phases",
                        "Interruptor_Poles",
                        "Nº de Fases",
                        "N° de Fases",
                        "Número de Fases",
                        "Numero de Fases",
                        "Number of Phases",
                        "Poles"
                    },
                    InferirNumeroFasesCircuito(item.Fase, item.Tensao),
                    string.Empty,
                    ref okParams,
                    ref falhaParams);

                // Switch voltage, written with unit "V".
                AplicarParametroNumeroOuTexto(
                    e,
                    new[]
                    {
                        "Interruptor_Tensão",
                        "Interruptor_Tensao",
                        "Interruptor_Voltage",
                        "Interruptor_Volts",
                        "BELRAVEL_Tensao",
                        "V8_Tensao",
                        "Tensão",
                        "Tensao",
                        "Voltage",
                        "Volts"
                    },
                    item.Tensao,
                    "V",
                    ref okParams,
                    ref falhaParams);

                // As subpartes internas só são preenchidas quando este elemento é o principal do módulo.
                bool forcarPrincipal = true;
                // True when no principal is recorded, when the item is its own principal, or when
                // e is the item's own element. Example: principal 1200 and element 1350 give true
                // for e with id 1350 and false for e with id 1200.
                try
                {
                    forcarPrincipal =
                        item.ElementoPrincipalIdInt <= 0 ||
                        item.ElementoPrincipalIdInt == item.ElementIdInt ||
                        item.ElementIdInt == BelravelIdInt(e.Id);
                }
                catch
                {
                    // If the ids cannot be read, the subcomponents are filled anyway.
                    forcarPrincipal = true;
                }

                if (forcarPrincipal)
                {
                    AplicarDadosComandoEmSubcomponentes(
                        e,
                        item,
                        usoComando,
                        ref okParams,
                        ref falhaParams);
                }
            }
            catch
            {
                // One failure is counted if any step above throws.
                falhaParams++;
            }
        }

        /// <summary>
        /// Sets a load classification, found by name, on e's ElementId classification parameters
        /// whose normalized name contains the filter. An empty filter accepts every candidate. The
        /// call counts as one success if at least one parameter was set, whatever the number of
        /// parameters.
        /// </summary>
        private static void AplicarClassificacaoCargaComFiltro(
    Element e,
    string nomeClassificacao,
    string filtroNomeParametro,
    ref int ok,
    ref int falha)
        {
            try
            {
                // A blank classification name returns without touching either counter.
                if (e == null || string.IsNullOrWhiteSpace(nomeClassificacao))
                    return;

                // The name is resolved to a classification element in e's document.
                ElementId classId = EncontrarClassificacaoCargaPorNome(
                    e.Document,
                    nomeClassificacao);

                // An unknown classification also returns silently, with no failure counted.
                if (classId == ElementId.InvalidElementId)
                    return;

                // The filter is normalized the same way as the parameter names compared below, so
                // spelling differences removed by normalization do not block a match.
                string filtro = NormalizarNomeParametro(filtroNomeParametro);
                // Counts parameters actually set; only whether it ends above zero matters.
                int gravados = 0;

                List<Parameter> candidatos =
                    EncontrarParametrosClassificacaoCarga(e, true);

                foreach (Parameter p in candidatos)
                {
                    try
                    {
                        // Read-only parameters, and those not storing an ElementId, cannot take a
                        // classification id and are skipped.
                        if (p == null ||
                            p.IsReadOnly ||
                            p.StorageType != StorageType.ElementId)
                            continue;

                        string pn = NomeParametroNormalizado(p);

                        // Substring match. Example: filter "interruptor" accepts "Interruptor_Tipo
                        // de Carga" and rejects "Tomada_Tipo de Carga", provided normalization
                        // keeps those words.
                        if (!string.IsNullOrWhiteSpace(filtro) &&
                            !pn.Contains(filtro))
                            continue;

                        // A failing Set is swallowed per parameter and not counted as a failure.
                        p.Set(classId);
                        gravados++;
                    }
                    catch
                    {
                    }
                }

                // Example: three matching parameters set gives ok + 1, while zero set changes
                // neither counter.
                if (gravados > 0)
                    ok++;
            }
            catch
            {
                // Only an exception outside the loop, such as from the lookup, counts as a
                // failure.
                falha++;
            }
        }

        #endregion

        #region Seleção

        /// <summary>
        /// Delegates to SelecionarAmbientesPorLista, passing the optional loading window through
        /// unchanged.
        /// </summary>
        private static List<Space> SelecionarAmbientes(
    UIDocument uidoc,
    Document doc,
    BelravelCircuitarLoadingWindow loadingInicial = null)
        {
            try
            {
                return SelecionarAmbientesPorLista(uidoc, doc, loadingInicial);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The user's cancellation is rethrown so the caller can end the command instead of
                // continuing with no spaces.
                throw;
            }
            catch
            {
                // Any other failure yields an empty list, so callers must treat an empty result as
                // nothing selected rather than expect an exception.
                return new List<Space>();
            }
        }

        #endregion
    }
}
