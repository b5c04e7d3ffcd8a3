/*
 * Builds a fixed, in-memory catalogue of 44 protective devices from a single manufacturer as
 * BelravelDispositivoCatalogoItem records: 18 single-pole modular breakers, 9 two-pole and 10
 * three-pole modular breakers, 4 moulded-case breakers, 1 residual-current device ("IDR") and 2
 * surge protectors ("DPS"). The only method takes no input and reads no state. On each call it
 * constructs the whole list with collection and object initializers and returns it.
 */
using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Each call allocates a new list and new item objects. A caller can filter, sort or edit
        /// the result without affecting what later calls return. Nothing is cached, so each call
        /// pays for all 44 allocations again. Entries are grouped by product line in this order:
        /// SJ200, S202, S203, XT1, F204, OVR. Any caller that depends on list position, rather than
        /// on field values, depends on that grouping.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoAbbReal()
        {
            // The SJ200 block lists every rating twice. Take SJ201-C16: one entry has TensaoV 127
            // with IcnKa 10, the other has TensaoV 230 with IcnKa 6. Modelo alone therefore does
            // not identify a single entry, and a lookup must also match TensaoV to get the right
            // breaking capacity. Across the file, Curva is "C" for the modular breakers and "" for
            // the other entries. The DPS entries set CorrenteA and IcnKa to 0 and carry their
            // ratings in UcV, InKa, ImaxKa and UpV instead. Only the IDR entry sets
            // SensibilidadeMa (30).
            return new List<BelravelDispositivoCatalogoItem>
            {
                // Fonte técnica: ABB SJ200 - Soluções Residenciais e Prediais 2023.
                // Corrente de curto Icn 10 kA em 127 V; 6 kA em 230 V. Curva C.
                new BelravelDispositivoCatalogoItem
                {
                    // Categoria takes three values in this list: "Disjuntor", "IDR" and "DPS". Any
                    // filter must match those exact spellings, accent-free and case as written.
                    // The F204 and the two OVR entries store EsquemasAterramento as one
                    // semicolon-separated string ("TT;TN-S;TN-C-S"), so a consumer must split it
                    // to test a single scheme. The two OVR entries share GrupoCoordenacao
                    // "ABB-OVR-3+1" and EsquemaLigacao "3+1". Each states ProtecaoRetaguardaMaxA
                    // as 125, with TipoProtecaoRetaguarda as free text.
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C6",
                    Polos = 1,
                    CorrenteA = 6,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C6",
                    Polos = 1,
                    CorrenteA = 6,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C10",
                    Polos = 1,
                    CorrenteA = 10,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C10",
                    Polos = 1,
                    CorrenteA = 10,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C16",
                    Polos = 1,
                    CorrenteA = 16,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C16",
                    Polos = 1,
                    CorrenteA = 16,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C20",
                    Polos = 1,
                    CorrenteA = 20,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C20",
                    Polos = 1,
                    CorrenteA = 20,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C25",
                    Polos = 1,
                    CorrenteA = 25,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C25",
                    Polos = 1,
                    CorrenteA = 25,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C32",
                    Polos = 1,
                    CorrenteA = 32,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C32",
                    Polos = 1,
                    CorrenteA = 32,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C40",
                    Polos = 1,
                    CorrenteA = 40,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C40",
                    Polos = 1,
                    CorrenteA = 40,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C50",
                    Polos = 1,
                    CorrenteA = 50,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C50",
                    Polos = 1,
                    CorrenteA = 50,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C63",
                    Polos = 1,
                    CorrenteA = 63,
                    Curva = "C",
                    IcnKa = 10,
                    TensaoV = 127,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "Disjuntor",
                    Fabricante = "ABB",
                    Linha = "SJ200",
                    Modelo = "SJ201-C63",
                    Polos = 1,
                    CorrenteA = 63,
                    Curva = "C",
                    IcnKa = 6,
                    TensaoV = 230,
                    TipoClasse = "Minidisjuntor IEC 60898-1",
                    Fonte = "ABB Soluções Residenciais 2023, SJ200 1P curva C; Icn 10 kA em 127 V e 6 kA em 230 V"
                },

                // Fonte técnica: ABB SOC 2026 + catálogo modular ABB S200, 2P curva C.
                // Aplicação em 230/240 V e 400/415 V conforme tabela específica.
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C6",  Polos = 2, CorrenteA = 6,  Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C10", Polos = 2, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C16", Polos = 2, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C20", Polos = 2, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C25", Polos = 2, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C32", Polos = 2, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C40", Polos = 2, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C50", Polos = 2, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S202-C63", Polos = 2, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC 2026 + catálogo modular ABB S200; aplicação em 230/240 V e 400/415 V conforme tabela específica" },

                // Fonte técnica: ABB SOC Selectivity 400-415 V, S200 3P curva C, exportado em 28/07/2026.
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C6",  Polos = 3, CorrenteA = 6,  Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C10", Polos = 3, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C13", Polos = 3, CorrenteA = 13, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C16", Polos = 3, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C20", Polos = 3, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C25", Polos = 3, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C32", Polos = 3, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C40", Polos = 3, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C50", Polos = 3, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "S200", Modelo = "S203-C63", Polos = 3, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; família S200, 3 polos, curva C" },

                // Fonte técnica: ABB SOC Selectivity 400-415 V, XT1N 160 TM, exportado em 28/07/2026.
                // Ajuste In 125 A ou 160 A; Icu 36 kA.
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "Tmax XT1", Modelo = "XT1N 125 TM 3P", Polos = 3, CorrenteA = 125, Curva = "", IcnKa = 36, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética TM", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; XT1 versão N, Iu 160 A, ajuste In 125 A, Icu 36 kA" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "Tmax XT1", Modelo = "XT1N 125 TM 4P", Polos = 4, CorrenteA = 125, Curva = "", IcnKa = 36, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética TM", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; XT1 versão N, Iu 160 A, ajuste In 125 A, Icu 36 kA" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "Tmax XT1", Modelo = "XT1N 160 TM 3P", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 36, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética TM", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; XT1 versão N, Iu 160 A, Icu 36 kA" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "ABB", Linha = "Tmax XT1", Modelo = "XT1N 160 TM 4P", Polos = 4, CorrenteA = 160, Curva = "", IcnKa = 36, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética TM", Fonte = "ABB SOC Selectivity 400-415 V, exportado em 28/07/2026; XT1 versão N, Iu 160 A, Icu 36 kA" },

                // Fonte técnica: ABB ficha técnica F200 A-63/0,03, código 2CSF204101R1630.
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "IDR",
                    Fabricante = "ABB",
                    Linha = "F200",
                    Modelo = "F204 A-63/0,03",
                    Polos = 4,
                    CorrenteA = 63,
                    Curva = "",
                    IcnKa = 10,
                    TensaoV = 400,
                    TipoClasse = "Tipo A instantâneo",
                    SensibilidadeMa = 30,
                    Fonte = "ABB ficha técnica A700000008015188 - 2CSF204101R1630",
                    EsquemasAterramento = "TT;TN-S;TN-C-S"
                },

                // Fonte técnica: ABB catálogo OVR T2 40-275 e catálogo OVR T1+2 25-255 TS, conjuntos 3+1.
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "ABB", Linha = "OVR", Modelo = "OVR T2 40-275 CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 415, TipoClasse = "Tipo 2", UcV = 275, InKa = 20, ImaxKa = 40, UpV = 1.4, ProtecaoRetaguardaMaxA = 125, TipoProtecaoRetaguarda = "Fusível gG ou disjuntor conforme catálogo ABB", EsquemaLigacao = "3+1", GrupoCoordenacao = "ABB-OVR-3+1", EsquemasAterramento = "TT;TN-S;TN-C-S", Fonte = "ABB OVR T2 40-275; conjunto 3+1 para rede trifásica" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "ABB", Linha = "OVR", Modelo = "OVR T1+2 25-255 TS CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 415, TipoClasse = "Tipo 1+2", UcV = 255, InKa = 25, ImaxKa = 100, UpV = 1.5, ProtecaoRetaguardaMaxA = 125, TipoProtecaoRetaguarda = "Fusível gG ou disjuntor conforme catálogo ABB", EsquemaLigacao = "3+1", GrupoCoordenacao = "ABB-OVR-3+1", EsquemasAterramento = "TT;TN-S;TN-C-S", Fonte = "ABB catálogo OVR Tipo 1+2; conjunto 3+1 para entrada" }
            };
        }
    }
}
