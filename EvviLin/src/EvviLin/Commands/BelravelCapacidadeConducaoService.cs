/*
 * Looks up the current-carrying capacity, in amperes, of copper cables from static tables keyed by
 * installation method, number of loaded conductors and nominal section, and reads the method,
 * loaded-conductor count and a readable description from the text fields of a cable-type item.
 * Method codes come from NormalizarMetodo, which every public entry point runs on its input, so
 * raw cable names and clean codes such as "B1" give the same result. ObterCapacidadeA picks one of
 * four tables: the spaced-group tables for GH/GV, or the main tables, each in a PVC and a 90 °C
 * thermoset variant chosen by CaboTermofixo90. ObterMenorSecaoQueAtende calls it for each standard
 * section in ascending order. A result of 0 means no value was found, and "Não definido" means no
 * method was recognized. The only shared state is the read-only dictionaries built once at type
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// The class holds no per-call state. The outer dictionaries compare method keys
    /// case-insensitively, but section keys are exact doubles, so a lookup only hits when the
    /// section equals one of the literals 1.5, 2.5, 4, …, 240.
    /// </summary>
    internal static class BelravelCapacidadeConducaoService
    {
        // Chave principal: método -> condutores carregados (polos úteis) ->
        // seção nominal (mm², Cu) -> corrente (A).
        private static readonly Dictionary<string, Dictionary<int, Dictionary<double, double>>> Tabelas =
            new Dictionary<string, Dictionary<int, Dictionary<double, double>>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "A1",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,14.5, 2.5,19.5, 4,26, 6,34, 10,46, 16,61, 25,80, 35,99, 50,119, 70,151, 95,182, 120,210, 150,240, 185,273, 240,321) },
                        { 3, Tabela(1.5,13.5, 2.5,18, 4,24, 6,31, 10,42, 16,56, 25,73, 35,89, 50,108, 70,136, 95,164, 120,188, 150,216, 185,245, 240,286) }
                    }
                },
                {
                    "A2",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,14, 2.5,18.5, 4,25, 6,32, 10,43, 16,57, 25,75, 35,92, 50,110, 70,139, 95,167, 120,192, 150,219, 185,248, 240,291) },
                        { 3, Tabela(1.5,13, 2.5,17.5, 4,23, 6,29, 10,39, 16,52, 25,68, 35,83, 50,99, 70,125, 95,150, 120,172, 150,196, 185,223, 240,261) }
                    }
                },
                {
                    "B1",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,17.5, 2.5,24, 4,32, 6,41, 10,57, 16,76, 25,101, 35,125, 50,151, 70,192, 95,232, 120,269, 150,309, 185,353, 240,415) },
                        { 3, Tabela(1.5,15.5, 2.5,21, 4,28, 6,36, 10,50, 16,68, 25,89, 35,110, 50,134, 70,171, 95,207, 120,239, 150,275, 185,314, 240,370) }
                    }
                },
                {
                    "B2",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,16.5, 2.5,23, 4,30, 6,38, 10,52, 16,69, 25,90, 35,111, 50,133, 70,168, 95,201, 120,232, 150,265, 185,300, 240,351) },
                        { 3, Tabela(1.5,15, 2.5,20, 4,27, 6,34, 10,46, 16,62, 25,80, 35,99, 50,118, 70,149, 95,179, 120,206, 150,236, 185,268, 240,313) }
                    }
                },
                {
                    "C",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,19.5, 2.5,27, 4,36, 6,46, 10,63, 16,85, 25,112, 35,138, 50,168, 70,213, 95,258, 120,299, 150,344, 185,392, 240,461) },
                        { 3, Tabela(1.5,17.5, 2.5,24, 4,32, 6,41, 10,57, 16,76, 25,96, 35,119, 50,144, 70,184, 95,223, 120,259, 150,299, 185,341, 240,403) }
                    }
                },
                {
                    "D",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,22, 2.5,29, 4,38, 6,47, 10,63, 16,81, 25,104, 35,125, 50,148, 70,183, 95,216, 120,246, 150,278, 185,312, 240,361) },
                        { 3, Tabela(1.5,18, 2.5,24, 4,31, 6,39, 10,52, 16,67, 25,86, 35,103, 50,122, 70,151, 95,179, 120,203, 150,230, 185,258, 240,297) }
                    }
                },
                {
                    "E",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,22, 2.5,30, 4,40, 6,51, 10,70, 16,94, 25,119, 35,148, 50,180, 70,232, 95,282, 120,328, 150,379, 185,434, 240,514) },
                        { 3, Tabela(1.5,18.5, 2.5,25, 4,34, 6,43, 10,60, 16,80, 25,101, 35,126, 50,153, 70,196, 95,238, 120,276, 150,319, 185,364, 240,430) }
                    }
                },
                {
                    "F",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,22, 2.5,31, 4,41, 6,53, 10,73, 16,99, 25,131, 35,162, 50,196, 70,251, 95,304, 120,352, 150,406, 185,463, 240,546) },
                        { 3, Tabela(1.5,17, 2.5,24, 4,33, 6,43, 10,60, 16,82, 25,110, 35,137, 50,167, 70,216, 95,264, 120,308, 150,356, 185,409, 240,485) }
                    }
                }
            };

        /// <summary>
        /// Same shape and method keys (A1 to F, columns 2 and 3) as Tabelas. ObterCapacidadeA uses
        /// it for non-GH/GV methods whenever CaboTermofixo90 is true, without requiring "PVC" in
        /// the cable text.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, Dictionary<double, double>>> TabelasTermofixo90 =
            new Dictionary<string, Dictionary<int, Dictionary<double, double>>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "A1",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,19, 2.5,26, 4,35, 6,45, 10,61, 16,81, 25,106, 35,131, 50,158, 70,200, 95,241, 120,278, 150,318, 185,362, 240,424) },
                        { 3, Tabela(1.5,17, 2.5,23, 4,31, 6,40, 10,54, 16,73, 25,95, 35,117, 50,141, 70,179, 95,216, 120,249, 150,285, 185,324, 240,380) }
                    }
                },
                {
                    "A2",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,18.5, 2.5,25, 4,33, 6,42, 10,57, 16,76, 25,99, 35,121, 50,145, 70,183, 95,220, 120,253, 150,290, 185,329, 240,386) },
                        { 3, Tabela(1.5,16.5, 2.5,22, 4,30, 6,38, 10,51, 16,68, 25,89, 35,109, 50,130, 70,164, 95,197, 120,227, 150,259, 185,295, 240,346) }
                    }
                },
                {
                    "B1",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,23, 2.5,31, 4,42, 6,54, 10,75, 16,100, 25,133, 35,164, 50,198, 70,253, 95,306, 120,354, 150,407, 185,464, 240,546) },
                        { 3, Tabela(1.5,20, 2.5,28, 4,37, 6,48, 10,66, 16,88, 25,117, 35,144, 50,175, 70,222, 95,269, 120,312, 150,358, 185,408, 240,481) }
                    }
                },
                {
                    "B2",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,22, 2.5,30, 4,40, 6,51, 10,69, 16,91, 25,119, 35,146, 50,175, 70,221, 95,265, 120,305, 150,349, 185,395, 240,462) },
                        { 3, Tabela(1.5,19.5, 2.5,26, 4,35, 6,44, 10,60, 16,80, 25,105, 35,128, 50,154, 70,194, 95,233, 120,268, 150,307, 185,348, 240,407) }
                    }
                },
                {
                    "C",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,24, 2.5,33, 4,45, 6,58, 10,80, 16,107, 25,138, 35,171, 50,209, 70,269, 95,328, 120,382, 150,441, 185,506, 240,599) },
                        { 3, Tabela(1.5,22, 2.5,30, 4,40, 6,52, 10,71, 16,96, 25,119, 35,147, 50,179, 70,229, 95,278, 120,322, 150,371, 185,424, 240,500) }
                    }
                },
                {
                    "D",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,26, 2.5,34, 4,44, 6,56, 10,73, 16,95, 25,121, 35,146, 50,173, 70,213, 95,252, 120,287, 150,324, 185,363, 240,419) },
                        { 3, Tabela(1.5,22, 2.5,29, 4,37, 6,46, 10,61, 16,79, 25,101, 35,122, 50,144, 70,178, 95,211, 120,240, 150,271, 185,304, 240,351) }
                    }
                },
                {
                    "E",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,26, 2.5,36, 4,49, 6,63, 10,86, 16,115, 25,149, 35,185, 50,225, 70,289, 95,352, 120,410, 150,473, 185,542, 240,641) },
                        { 3, Tabela(1.5,23, 2.5,32, 4,42, 6,54, 10,75, 16,100, 25,127, 35,158, 50,192, 70,246, 95,298, 120,346, 150,399, 185,456, 240,538) }
                    }
                },
                {
                    "F",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,27, 2.5,37, 4,50, 6,65, 10,90, 16,121, 25,161, 35,200, 50,242, 70,310, 95,377, 120,437, 150,504, 185,575, 240,679) },
                        { 3, Tabela(1.5,21, 2.5,29, 4,40, 6,53, 10,74, 16,101, 25,135, 35,169, 50,207, 70,268, 95,328, 120,383, 150,444, 185,510, 240,607) }
                    }
                }
            };

        // Métodos especiais de GRUPO: GH = três cabos unipolares
        // espaçados horizontais; GV = três unipolares espaçados verticais.
        private static readonly Dictionary<string, Dictionary<int, Dictionary<double, double>>> TabelasEspeciaisPvc =
            new Dictionary<string, Dictionary<int, Dictionary<double, double>>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "D",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,22, 2.5,29, 4,38, 6,47, 10,63, 16,81, 25,104, 35,125, 50,148, 70,183, 95,216, 120,246, 150,278, 185,312, 240,361) },
                        { 3, Tabela(1.5,18, 2.5,24, 4,31, 6,39, 10,52, 16,67, 25,86, 35,103, 50,122, 70,151, 95,179, 120,203, 150,230, 185,258, 240,297) }
                    }
                },
                {
                    "GH",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        {
                            3, Tabela(
                                1.5, 24, 2.5, 34, 4, 45, 6, 59, 10, 81, 16, 110, 25, 146, 35, 181, 50, 219,
                                70, 281, 95, 341, 120, 396, 150, 456, 185, 521, 240, 615)
                        }
                    }
                },
                {
                    "GV",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        {
                            3, Tabela(
                                1.5, 21, 2.5, 29, 4, 39, 6, 51, 10, 71, 16, 97, 25, 130, 35, 162, 50, 197,
                                70, 254, 95, 311, 120, 362, 150, 419, 185, 480, 240, 569)
                        }
                    }
                }
            };

        /// <summary>
        /// Thermoset counterpart of TabelasEspeciaisPvc, read only when the method is GH or GV.
        /// Those entries have only the 3-conductor column, so a 2-conductor request returns 0.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, Dictionary<double, double>>> TabelasEspeciaisTermofixo =
            new Dictionary<string, Dictionary<int, Dictionary<double, double>>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "D",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        { 2, Tabela(1.5,26, 2.5,34, 4,44, 6,56, 10,73, 16,95, 25,121, 35,146, 50,173, 70,213, 95,252, 120,287, 150,324, 185,363, 240,419) },
                        { 3, Tabela(1.5,22, 2.5,29, 4,37, 6,46, 10,61, 16,79, 25,101, 35,122, 50,144, 70,178, 95,211, 120,240, 150,271, 185,304, 240,351) }
                    }
                },
                {
                    "GH",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        {
                            3, Tabela(
                                1.5, 30, 2.5, 41, 4, 56, 6, 73, 10, 101, 16, 137, 25, 182, 35, 226, 50, 275,
                                70, 353, 95, 430, 120, 500, 150, 577, 185, 661, 240, 781)
                        }
                    }
                },
                {
                    "GV",
                    new Dictionary<int, Dictionary<double, double>>
                    {
                        {
                            3, Tabela(
                                1.5, 25, 2.5, 35, 4, 48, 6, 63, 10, 88, 16, 120, 25, 161, 35, 201, 50, 246,
                                70, 318, 95, 389, 120, 454, 150, 527, 185, 605, 240, 719)
                        }
                    }
                }
            };

        /// <summary>
        /// Joins Nome, Fonte, Isolacao and Material with spaces and normalizes the result.
        /// string.Join writes null fields as empty strings. Because NormalizarMetodo takes the
        /// leftmost regex match, a code found in Nome wins over one found in Fonte, Isolacao or
        /// Material.
        /// </summary>
        public static string ObterMetodoDoTipoCabo(BelravelTipoCaboProjetoItem cabo)
        {
            // Returns the same sentinel NormalizarMetodo uses, so callers need to test for only
            // one "unknown" value.
            if (cabo == null)
                return "Não definido";

            return NormalizarMetodo(string.Join(" ", new[]
            {
                cabo.Nome,
                cabo.Fonte,
                cabo.Isolacao,
                cabo.Material
            }));
        }

        /// <summary>
        /// Returns the loaded-conductor count written in the cable text as an "nCc" token. If there
        /// is no cable or no token, it derives the count from polosFallback.
        /// </summary>
        public static int ObterCondutoresCarregadosDoTipoCabo(
            BelravelTipoCaboProjetoItem cabo,
            int polosFallback)
        {
            if (cabo != null)
            {
                // Same field order as ObterMetodoDoTipoCabo, so both read the same text; null
                // fields become empty strings.
                string origem = string.Join(" ", new[]
                {
                    cabo.Nome,
                    cabo.Fonte,
                    cabo.Isolacao,
                    cabo.Material
                });

                // Matches a single 2, 3 or 4 followed by optional spaces and "Cc" in any case,
                // e.g. "CU-PVC-3Cc" or "2 cc". The lookbehind rejects "13Cc", and \b rejects
                // "3CcX" because the letter after "c" leaves no word boundary.
                Match match = Regex.Match(
                    origem,
                    @"(?<!\d)([234])\s*Cc\b",
                    RegexOptions.IgnoreCase);

                // The captured group is always a single digit 2, 3 or 4, so the parse cannot fail
                // once the match succeeds. A 4 is returned unchanged; ObterCapacidadeA later folds
                // anything of 3 or more into the 3-conductor column.
                if (match.Success &&
                    int.TryParse(
                        match.Groups[1].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int valor))
                {
                    return valor;
                }
            }

            // Worked values: 0, 1 or 2 give 2; 3, 4 or more give 3.
            return polosFallback < 3 ? 2 : 3;
        }

        /// <summary>
        /// Builds a multi-line text for the cable. Material, insulation, voltage and construction
        /// are first inferred from Nome; material and insulation fall back to the item's own
        /// properties, then to a "não identificado" text.
        /// </summary>
        public static string ObterDescricaoTipoCabo(BelravelTipoCaboProjetoItem cabo)
        {
            if (cabo == null)
                return "Tipo de cabo não definido.";

            // A null Nome becomes empty, so the Contains checks and regex below run on "" and fall
            // through to their fallbacks.
            string nome = cabo.Nome ?? string.Empty;
            string nomeUpper = nome.ToUpperInvariant();

            // Any "CU" anywhere in the uppercased name selects copper, before Material is
            // consulted.
            string material = nomeUpper.Contains("CU")
                ? "Cobre (Cu)"
                : !string.IsNullOrWhiteSpace(cabo.Material)
                    ? cabo.Material
                    : "Material não identificado";

            // HEPR is checked before EPR because "HEPR" contains "EPR"; with the order swapped,
            // HEPR cables would be labelled EPR. PVC is tested first, so a name containing both
            // PVC and XLPE reads as PVC.
            string isolacao = nomeUpper.Contains("PVC")
                ? "PVC"
                : nomeUpper.Contains("HEPR")
                    ? "HEPR"
                    : nomeUpper.Contains("XLPE")
                        ? "XLPE"
                        : nomeUpper.Contains("EPR")
                            ? "EPR"
                            : !string.IsNullOrWhiteSpace(cabo.Isolacao)
                                ? cabo.Isolacao
                                : "Isolação não identificada";

            string tensao = "Tensão não identificada";
            // Captures a number with an optional comma or dot decimal and a V or kV unit. For
            // "0,6/1kV", the candidates "0,6" and "6" fail because "/" follows them, and the match
            // is "1" with unit "kV", printed as "1 KV". The lookbehind stops a match from starting
            // in the middle of a number.
            Match tensaoMatch = Regex.Match(nome, @"(?<!\d)(\d+(?:[,.]\d+)?)\s*(KV|V)\b", RegexOptions.IgnoreCase);

            if (tensaoMatch.Success)
                tensao = "Tensão nominal: " + tensaoMatch.Groups[1].Value + " " + tensaoMatch.Groups[2].Value.ToUpperInvariant();

            // Formatted with "0" in the current culture, so a value such as 89.6 prints as "90".
            double temperaturaMaxima = BelravelFatorCorrecaoTemperaturaService.ObterTemperaturaMaximaCondutor(cabo);

            // "-MP-"/"MULTIPOLAR" is tested first, so a name containing both markers reads as
            // multipolar.
            string construcao = nomeUpper.Contains("-MP-") || nomeUpper.Contains("MULTIPOLAR")
                ? "Cabo multipolar (Mp)"
                : nomeUpper.Contains("-UN-") || nomeUpper.Contains("UNIPOLAR")
                    ? "Cabo unipolar (Un)"
                    : "Construção não identificada";

            string metodo = ObterMetodoDoTipoCabo(cabo);
            string descricaoMetodo = ObterDescricaoMetodo(metodo);
            // A fallback of 2 means this line always shows 2, 3 or 4.
            int ccAdotado = ObterCondutoresCarregadosDoTipoCabo(cabo, 2);

            return string.Join(Environment.NewLine, new[]
            {
                nome,
                string.Empty,
                "Material: " + material,
                "Isolação: " + isolacao,
                tensao,
                "Temperatura máxima do condutor: " + temperaturaMaxima.ToString("0", CultureInfo.CurrentCulture) + " °C",
                "Construção: " + construcao,
                "Método de instalação: " + metodo,
                "Descrição do método: " + descricaoMetodo,
                "Condutores carregados: " + ccAdotado.ToString(CultureInfo.CurrentCulture) + " (Cc)"
            });
        }

        /// <summary>
        /// Normalizes first, so "método b1", "b1" and "CABO-CU-B1-3Cc" all get the B1 text. D1, D2
        /// and G have descriptions here but no entry in any capacity table, so ObterCapacidadeA
        /// returns 0 for them.
        /// </summary>
        public static string ObterDescricaoMetodo(string metodo)
        {
            switch (NormalizarMetodo(metodo))
            {
                case "A1":
                    return "Condutores isolados ou cabos unipolares em eletroduto embutido em parede termicamente isolante.";

                case "A2":
                    return "Cabo multipolar em eletroduto embutido em parede termicamente isolante.";

                case "B1":
                    return "Condutores isolados ou cabos unipolares em eletroduto aparente ou embutido em alvenaria.";

                case "B2":
                    return "Cabo multipolar em eletroduto aparente, embutido em alvenaria ou em espaço de construção.";

                case "C":
                    return "Cabo fixado diretamente à superfície ou em bandeja, perfilado ou prateleira não perfurada.";

                case "D1":
                    return "Cabo instalado em eletroduto ou duto enterrado no solo.";

                case "D2":
                    return "Cabo diretamente enterrado no solo, conforme as condições térmicas adotadas.";

                case "D":
                    return "Cabo em eletroduto ou canaleta enterrada no solo; referência NBR 5410: solo a 20 °C, resistividade 2,5 K·m/W e profundidade 0,7 m.";

                case "E":
                    return "Cabo multipolar ao ar livre, em bandeja perfurada, leito, suporte ou eletrocalha aramada.";

                case "F":
                    return "Cabos unipolares ao ar livre, justapostos ou em formação definida, sobre bandeja, leito ou suporte.";

                case "GH":
                    return "Três cabos unipolares espaçados ao ar livre, no mesmo plano horizontal.";

                case "GV":
                    return "Três cabos unipolares espaçados ao ar livre, no mesmo plano vertical.";

                // Only a bare G reaches this case; GH and GV are matched as whole codes by
                // NormalizarMetodo.
                case "G":
                    return "Método G genérico — usar GH ou GV para indicar a disposição.";

                // Also covers "Não definido", the result of NormalizarMetodo for empty or
                // unrecognized input.
                default:
                    return "Método não identificado no tipo de cabo adotado.";
            }
        }

        /// <summary>
        /// Finds the method code in three stages: a delimited regex match, then hyphen-bounded
        /// substrings after spaces are removed, then an exact match of the whole compacted text. It
        /// returns "Não definido" if all three fail.
        /// </summary>
        public static string NormalizarMetodo(string valor)
        {
            // Null becomes empty. Uppercasing here makes every later comparison case-insensitive
            // in effect.
            string bruto = (valor ?? string.Empty).Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(bruto))
                return "Não definido";

            // The code must be preceded by the start of the text or by -, _, whitespace, [, ] or
            // /, optionally with MÉTODO/METODO and spaces in between, and followed by the end or
            // one of -, _, whitespace, ] or /. Examples: "CABO-CU-PVC-B1-3CC" gives B1, and
            // "MÉTODO C" gives C. The lookahead keeps "D" from matching inside "D1", and "C"
            // inside "PVC" fails because "V" is not a delimiter. The leftmost match in the text
            // wins.
            Match explicito = Regex.Match(
                bruto,
                @"(?:^|[-_\s\[\]/])(?:MÉTODO|METODO)?\s*(A1|A2|B1|B2|C|D1|D2|D|E|F|GH|GV|G)(?=$|[-_\s\]/])",
                RegexOptions.IgnoreCase);

            if (explicito.Success)
                return explicito.Groups[1].Value.ToUpperInvariant();

            // Handles codes split by spaces that the regex cannot see. For example, "-B 1-" fails
            // the regex because "B" alone is not a code, but compacts to "-B1-" and returns B1.
            // Underscores become hyphens so "_A1_" is treated like "-A1-".
            string comparavel = bruto
                .Replace(" ", string.Empty)
                .Replace("_", "-");

            // Each check needs hyphens on both sides. If the text holds several codes, the first
            // check in this list that matches wins, not the first code by position.
            if (comparavel.Contains("-A1-")) return "A1";
            if (comparavel.Contains("-A2-")) return "A2";
            if (comparavel.Contains("-B1-")) return "B1";
            if (comparavel.Contains("-B2-")) return "B2";

            if (comparavel.Contains("-C-")) return "C";

            if (comparavel.Contains("-D1-")) return "D1";
            if (comparavel.Contains("-D2-")) return "D2";
            if (comparavel.Contains("-D-")) return "D";

            if (comparavel.Contains("-E-")) return "E";
            if (comparavel.Contains("-F-")) return "F";

            if (comparavel.Contains("-GH-")) return "GH";
            if (comparavel.Contains("-GV-")) return "GV";
            if (comparavel.Contains("-G-")) return "G";

            // Aceita também o valor já normalizado puro.
            if (string.Equals(comparavel, "A1", StringComparison.OrdinalIgnoreCase)) return "A1";
            // Reached for a whole value that is a code only after spaces are removed, e.g. "A 1"
            // compacts to "A1".
            if (string.Equals(comparavel, "A2", StringComparison.OrdinalIgnoreCase)) return "A2";
            if (string.Equals(comparavel, "B1", StringComparison.OrdinalIgnoreCase)) return "B1";
            if (string.Equals(comparavel, "B2", StringComparison.OrdinalIgnoreCase)) return "B2";
            if (string.Equals(comparavel, "C", StringComparison.OrdinalIgnoreCase)) return "C";
            if (string.Equals(comparavel, "D1", StringComparison.OrdinalIgnoreCase)) return "D1";
            if (string.Equals(comparavel, "D2", StringComparison.OrdinalIgnoreCase)) return "D2";
            if (string.Equals(comparavel, "D", StringComparison.OrdinalIgnoreCase)) return "D";
            if (string.Equals(comparavel, "E", StringComparison.OrdinalIgnoreCase)) return "E";
            if (string.Equals(comparavel, "F", StringComparison.OrdinalIgnoreCase)) return "F";
            if (string.Equals(comparavel, "GH", StringComparison.OrdinalIgnoreCase)) return "GH";
            if (string.Equals(comparavel, "GV", StringComparison.OrdinalIgnoreCase)) return "GV";
            if (string.Equals(comparavel, "G", StringComparison.OrdinalIgnoreCase)) return "G";

            // Sentinel shared with ObterMetodoDoTipoCabo and handled by ObterDescricaoMetodo's
            // default case.
            return "Não definido";
        }

        /// <summary>
        /// Returns the smallest standard section whose tabulated capacity reaches
        /// correnteTabeladaMinimaA. It returns 0 when no section does, when the method/cable
        /// combination has no table, or when the inputs are rejected below.
        /// </summary>
        public static double ObterMenorSecaoQueAtende(
            string metodo,
            int condutoresCarregados,
            double correnteTabeladaMinimaA,
            BelravelTipoCaboProjetoItem cabo)
        {
            // A required current of zero or less, or a missing cable, gives 0 without scanning.
            if (correnteTabeladaMinimaA <= 0.0001 || cabo == null)
                return 0;

            string metodoNormalizado = NormalizarMetodo(metodo);
            // These literals equal the table keys exactly, so each ObterCapacidadeA lookup can
            // hit. The ascending order is what makes the first hit the smallest section.
            double[] secoes = { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 };

            foreach (double secao in secoes)
            {
                double capacidade = ObterCapacidadeA(metodoNormalizado, condutoresCarregados, secao, cabo);

                // The 0.0001 tolerance accepts capacities equal to the requirement despite
                // rounding. For example, a PVC copper cable on B1 with 3 conductors needing 30 A
                // sees 15.5, 21 and 28, then 36 at 6 mm², so the result is 6.
                if (capacidade + 0.0001 >= correnteTabeladaMinimaA)
                    return secao;
            }

            // Also reached when every lookup returns 0, e.g. for methods D1, D2 or G.
            return 0;
        }

        /// <summary>
        /// Decides whether the cable uses the 90 °C thermoset tables instead of the PVC ones.
        /// </summary>
        private static bool CaboTermofixo90(BelravelTipoCaboProjetoItem cabo)
        {
            if (cabo == null)
                return false;

            // TemperaturaC is rounded to a whole number, so 89.6 becomes "90" and the cable counts
            // as thermoset; a null Nome or Isolacao is concatenated as empty.
            string texto = (cabo.Nome + " " + cabo.Isolacao + " " + cabo.TemperaturaC.ToString("0", CultureInfo.InvariantCulture))
                .ToUpperInvariant();

            // "90" is searched in the whole text, name included. A cable with Isolacao "PVC",
            // TemperaturaC 70 and no EPR, XLPE or 90 in its name returns false and uses the PVC
            // tables.
            return texto.Contains("EPR")
                || texto.Contains("HEPR")
                || texto.Contains("XLPE")
                || texto.Contains("90");
        }

        /// <summary>
        /// Returns the tabulated current for one exact section, or 0 if any step of the lookup
        /// fails.
        /// </summary>
        public static double ObterCapacidadeA(
            string metodo,
            int condutoresCarregados,
            double secaoMm2,
            BelravelTipoCaboProjetoItem cabo)
        {
            // Sections of zero or less give 0, as does a missing cable.
            if (cabo == null || secaoMm2 <= 0.0001)
                return 0;

            // Unlike method detection, Fonte is not part of this text, so "CU" must appear in
            // Nome, Material or Isolacao.
            string origem = string.Join(" ", new[] { cabo.Nome, cabo.Material, cabo.Isolacao })
                .ToUpperInvariant();

            // Only copper is tabulated; any cable text without "CU" gives 0.
            if (!origem.Contains("CU"))
                return 0;

            // Normalized again so callers may pass raw text as well as a clean code.
            string metodoNormalizado = NormalizarMetodo(metodo);

            // GH/GV são métodos especiais (três unipolares espaçados) — tabelas separadas.
            bool ehMetodoGrupoEspacado =
                string.Equals(metodoNormalizado, "GH", StringComparison.OrdinalIgnoreCase)
                || string.Equals(metodoNormalizado, "GV", StringComparison.OrdinalIgnoreCase);

            Dictionary<int, Dictionary<double, double>> tabelasMetodo;

            // Computed once and used for both branches. When it is true, the "PVC" requirement
            // below is skipped.
            bool ehCaboTermofixo90 = CaboTermofixo90(cabo);

            // GH and GV are looked up only in the special tables; every other method goes to the
            // main tables.
            if (ehMetodoGrupoEspacado)
            {
                if (ehCaboTermofixo90)
                {
                    if (!TabelasEspeciaisTermofixo.TryGetValue(metodoNormalizado, out tabelasMetodo))
                        return 0;
                }
                else
                {
                    if (!TabelasEspeciaisPvc.TryGetValue(metodoNormalizado, out tabelasMetodo))
                        return 0;
                }
            }
            else if (ehCaboTermofixo90)
            {
                // Methods outside A1 to F, such as D1, D2 or G, give 0 here.
                if (!TabelasTermofixo90.TryGetValue(metodoNormalizado, out tabelasMetodo))
                    return 0;
            }
            else
            {
                // A cable that is neither thermoset nor marked "PVC" gives 0 rather than falling
                // back to either table.
                if (!origem.Contains("PVC"))
                    return 0;

                if (!Tabelas.TryGetValue(metodoNormalizado, out tabelasMetodo))
                    return 0;
            }

            // Folds the count into the two tabulated columns: 4 uses the 3-conductor values, while
            // 1, 0 or a negative number use the 2-conductor values.
            int polos = condutoresCarregados >= 3 ? 3 : 2;

            if (ehMetodoGrupoEspacado)
            {
                // The GH/GV tables hold only the 3-conductor column; this makes the 2-conductor
                // case return 0 explicitly before the lookup.
                if (polos != 3)
                    return 0;
            }

            if (!tabelasMetodo.TryGetValue(polos, out Dictionary<double, double> tabela))
                return 0;

            // Exact double key, so a non-standard section such as 3 mm² gives 0.
            if (!tabela.TryGetValue(secaoMm2, out double capacidade))
                return 0;

            // Worked value: method F, 2 conductors, 95 mm² gives 377 A for an XLPE copper cable
            // and 304 A for a PVC copper cable.
            return capacidade;
        }

        /// <summary>
        /// Builds a section-to-current dictionary from a flat list of alternating section and
        /// current values.
        /// </summary>
        private static Dictionary<double, double> Tabela(params double[] valores)
        {
            Dictionary<double, double> tabela = new Dictionary<double, double>();

            // The i + 1 < Length bound ignores a trailing unpaired value, and a repeated section
            // keeps the later current.
            for (int i = 0; i + 1 < valores.Length; i += 2)
                tabela[valores[i]] = valores[i + 1];

            return tabela;
        }
    }
}
