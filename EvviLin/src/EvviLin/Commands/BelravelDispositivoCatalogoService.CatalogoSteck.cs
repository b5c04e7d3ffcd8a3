/*
 * Builds an in-memory catalog of one manufacturer's protective devices as
 * BelravelDispositivoCatalogoItem records: miniature and molded-case circuit breakers,
 * residual-current devices (IDR) and surge protective devices (DPS). The single method fills a new
 * list with object initializers, so the data lives in code and nothing is read from disk or shared
 * between calls. Each item carries its category, line, model code, poles, rated current, trip
 * curve, breaking capacity and voltage, plus a Fonte text naming the catalog sheet the figures
 * come from. Fields that belong to one category, such as SensibilidadeMa for IDRs or the surge
 * ratings for DPS, are assigned only on that category's entries.
 */
using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Returns 44 entries in declaration order: 1 SDD, 9 single-pole and 9 two-pole SDA, 4
        /// Asgard, 18 IDR and 3 DPS. A new list and new item objects are created on every call, so
        /// a caller may sort, filter or edit the result without changing what the next call
        /// returns. Model codes are not unique: SDJS160 and SDJH160 each appear twice, once at
        /// TensaoV 240 and once at 415, with IcnKa falling as voltage rises (42 to 35 kA, 78 to 60
        /// kA). A search by Modelo alone therefore finds two rows, and TensaoV is what selects the
        /// matching breaking capacity.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoSteckReal()
        {
            // New entries should follow the conventions below. Curva is an empty string, not null,
            // wherever no trip curve applies (Asgard, IDR, DPS). DPS rows set CorrenteA and IcnKa
            // to 0 and put their ratings in UcV, InKa, ImaxKa, UpV and ProtecaoRetaguardaMaxA
            // instead. EsquemasAterramento holds a semicolon-separated list such as
            // TT;TN-S;TN-C-S. The three DPS rows share GrupoCoordenacao and EsquemaLigacao 3+1,
            // and the back-up limit rises with discharge capacity: ImaxKa 20, 40 and 65 pair with
            // ProtecaoRetaguardaMaxA 25, 40 and 63. IDR rows all use SensibilidadeMa 30 and IcnKa
            // 6. Two-pole IDRs are 230 V and four-pole ones 400 V, and Classe A models add a
            // trailing A to Modelo.
            return new List<BelravelDispositivoCatalogoItem>
            {
                // SDD - minidisjuntores bipolares 80-125 A
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDD", Modelo = "SDD2C125", Polos = 2, CorrenteA = 125, Curva = "C", IcnKa = 10, TensaoV = 240, TipoClasse = "Minidisjuntor termomagnético IEC 60898", Fonte = "Steck - Catálogo de Produtos, minidisjuntores termomagnéticos SDD 80 A a 125 A: 125 A bipolar, referência SDD2C125" },

                // SDA - linha DIN 10 kA curva C (1P)
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C06", Polos = 1, CorrenteA = 6, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C10", Polos = 1, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C16", Polos = 1, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C20", Polos = 1, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C25", Polos = 1, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C32", Polos = 1, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C40", Polos = 1, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C50", Polos = 1, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA61C63", Polos = 1, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01 e catálogo interativo 2026, linha SDA monopolar 10 kA, curva C" },

                // SDA - linha DIN 10 kA curva C (2P)
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C06", Polos = 2, CorrenteA = 6, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C10", Polos = 2, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C16", Polos = 2, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C20", Polos = 2, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C25", Polos = 2, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C32", Polos = 2, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C40", Polos = 2, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C50", Polos = 2, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "SDA", Modelo = "SDA62C63", Polos = 2, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor termomagnético DIN 10 kA", Fonte = "Steck FT-86/01, linha SDA 10 kA, curva C" },

                // Asgard S - SDJS160
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "Asgard Série S", Modelo = "SDJS160", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 42, TensaoV = 240, TipoClasse = "Caixa moldada termomagnética fixa, disparo magnético 10 x In", Fonte = "Steck FT-005-02, linha Asgard, Icu conforme tensão" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "Asgard Série S", Modelo = "SDJS160", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 35, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética fixa, disparo magnético 10 x In", Fonte = "Steck FT-005-02, linha Asgard, Icu conforme tensão" },

                // Asgard H - SDJH160
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "Asgard Série H", Modelo = "SDJH160", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 78, TensaoV = 240, TipoClasse = "Caixa moldada termomagnética fixa, disparo magnético 10 x In", Fonte = "Steck FT-005-02, linha Asgard, Icu conforme tensão" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "Steck", Linha = "Asgard Série H", Modelo = "SDJH160", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 60, TensaoV = 415, TipoClasse = "Caixa moldada termomagnética fixa, disparo magnético 10 x In", Fonte = "Steck FT-005-02, linha Asgard, Icu conforme tensão" },

                // IDR SDR bipolares 230 V
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR22530", Polos = 2, CorrenteA = 25, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR24030", Polos = 2, CorrenteA = 40, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR26330", Polos = 2, CorrenteA = 63, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR280003", Polos = 2, CorrenteA = 80, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR2100003", Polos = 2, CorrenteA = 100, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR2125003", Polos = 2, CorrenteA = 125, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },

                // IDR SDR tetrapolares 400 V
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR42530", Polos = 4, CorrenteA = 25, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR44030", Polos = 4, CorrenteA = 40, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR46330", Polos = 4, CorrenteA = 63, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR480003", Polos = 4, CorrenteA = 80, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR4100003", Polos = 4, CorrenteA = 100, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR", Modelo = "SDR4125003", Polos = 4, CorrenteA = 125, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "Steck FT-46/00, IDR 30 mA" },

                // IDR Classe A (novo)
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR22530A", Polos = 2, CorrenteA = 25, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR24030A", Polos = 2, CorrenteA = 40, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR26330A", Polos = 2, CorrenteA = 63, Curva = "", IcnKa = 6, TensaoV = 230, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR42530A", Polos = 4, CorrenteA = 25, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR44030A", Polos = 4, CorrenteA = 40, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "Steck", Linha = "SDR Classe A", Modelo = "SDR46330A", Polos = 4, CorrenteA = 63, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = "Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "Catálogo Steck abril/2026, novo IDR Classe A" },

                // DPS - linha cartucho Classe II
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "Steck", Linha = "DPS cartucho", Modelo = "DPS20275V CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2", UcV = 275, InKa = 10, ImaxKa = 20, UpV = 1.3, ProtecaoRetaguardaMaxA = 25, TipoProtecaoRetaguarda = "Disjuntor", EsquemaLigacao = "3+1", GrupoCoordenacao = "STECK-DPS-275", EsquemasAterramento = "TT;TN-S;TN-C-S", Fonte = "Steck catálogo DPS, IEC 61643-11; conjunto 3+1 formado por módulos de 1 polo" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "Steck", Linha = "DPS cartucho", Modelo = "DPS40275V CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2", UcV = 275, InKa = 20, ImaxKa = 40, UpV = 1.5, ProtecaoRetaguardaMaxA = 40, TipoProtecaoRetaguarda = "Disjuntor", EsquemaLigacao = "3+1", GrupoCoordenacao = "STECK-DPS-275", EsquemasAterramento = "TT;TN-S;TN-C-S", Fonte = "Steck catálogo DPS, IEC 61643-11; conjunto 3+1 formado por módulos de 1 polo" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "Steck", Linha = "DPS cartucho", Modelo = "DPS65275V CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2", UcV = 275, InKa = 30, ImaxKa = 65, UpV = 1.6, ProtecaoRetaguardaMaxA = 63, TipoProtecaoRetaguarda = "Disjuntor", EsquemaLigacao = "3+1", GrupoCoordenacao = "STECK-DPS-275", EsquemasAterramento = "TT;TN-S;TN-C-S", Fonte = "Steck catálogo DPS, IEC 61643-11; conjunto 3+1 formado por módulos de 1 polo" }
            };
        }
    }
}
