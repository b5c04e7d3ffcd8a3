/*
 * Supplies a fixed, in-code list of protective devices (circuit breakers, residual-current devices
 * and surge protectors) with their electrical ratings, and merges it with the results of five
 * other builder methods into one catalog. The builder here creates a new list and new item objects
 * on every call, so a caller can change what it receives without affecting later calls.
 * CriarCatalogosReais calls all six builders in a fixed sequence and appends their results, so the
 * merged order is builder order first, then entry order within each builder. No state is shared
 * between calls; every value comes from literals.
 */
using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Returns 36 entries: 9 single-pole breakers at 230 V and 9 two-pole breakers at 400 V,
        /// all curve C and 10 kA from 6 to 63 A; 6 three-pole molded-case breakers from 100 to 250
        /// A at 20 kA with an empty Curva; 8 residual-current devices at 30 or 300 mA; and 4 surge
        /// protectors. Fields that do not fit a category are either set to 0 or an empty string, or
        /// not assigned at all. For example, breakers never set SensibilidadeMa or
        /// EsquemasAterramento, and surge protectors set CorrenteA and IcnKa to 0, so consumers
        /// should check Categoria before reading a rating.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoWegReal()
        {
            // Modelo repeats what the numeric fields hold, so any edit must change both together.
            // MDWH-C16-2 gives Curva C, CorrenteA 16 and, through the -2 suffix, Polos 2.
            // RDWH-A-300-40-4 gives tipo A in TipoClasse, SensibilidadeMa 300, CorrenteA 40 and
            // Polos 4. Nothing here checks that they agree. Every Modelo in this list is distinct.
            // In the surge-protector group, ProtecaoRetaguardaMaxA rises with ImaxKa (12→20,
            // 20→50, 45→80, 60→100 A), and all four share one GrupoCoordenacao.
            // EsquemasAterramento is a semicolon-separated list, identical for every entry that
            // sets it.
            return new List<BelravelDispositivoCatalogoItem>
            {
                // WEG MDWH - minidisjuntores citados por IEC 60898.

                // Mono curva C, 10 kA
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C6", Polos = 1, CorrenteA = 6, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C10", Polos = 1, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C16", Polos = 1, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C20", Polos = 1, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C25", Polos = 1, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C32", Polos = 1, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C40", Polos = 1, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C50", Polos = 1, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C63", Polos = 1, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 230, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, linha MDWH monopolar, curva C" },

                // Bipolares curva C, 400 V, 10 kA
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C6-2", Polos = 2, CorrenteA = 6, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C10-2", Polos = 2, CorrenteA = 10, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C16-2", Polos = 2, CorrenteA = 16, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C20-2", Polos = 2, CorrenteA = 20, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C25-2", Polos = 2, CorrenteA = 25, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C32-2", Polos = 2, CorrenteA = 32, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C40-2", Polos = 2, CorrenteA = 40, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C50-2", Polos = 2, CorrenteA = 50, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "MDWH", Modelo = "MDWH-C63-2", Polos = 2, CorrenteA = 63, Curva = "C", IcnKa = 10, TensaoV = 400, TipoClasse = "Minidisjuntor NBR NM 60898 / IEC 60947-2", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, edição 2025, linha MDWH" },

                // Caixa moldada trifásica 400 V, térmico e magnético fixos, capacidade de interrupção 20 kA.
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP125L-100-3", Polos = 3, CorrenteA = 100, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP125L-125-3", Polos = 3, CorrenteA = 125, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP250L-150-3", Polos = 3, CorrenteA = 150, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP250L-160-3", Polos = 3, CorrenteA = 160, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP250L-200-3", Polos = 3, CorrenteA = 200, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },
                new BelravelDispositivoCatalogoItem { Categoria = "Disjuntor", Fabricante = "WEG", Linha = "DWP", Modelo = "DWP250L-250-3", Polos = 3, CorrenteA = 250, Curva = "", IcnKa = 20, TensaoV = 400, TipoClasse = "Caixa moldada térmico e magnético fixos", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 56-58" },

                // IDR RDWH A: tetrapolar 400 V, 10 kA, 25/40/63 A, 30/300 mA.
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-30-25-4", Polos = 4, CorrenteA = 25, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-30-40-4", Polos = 4, CorrenteA = 40, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-30-63-4", Polos = 4, CorrenteA = 63, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 30, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-300-25-4", Polos = 4, CorrenteA = 25, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 300, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-300-40-4", Polos = 4, CorrenteA = 40, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 300, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWH", Modelo = "RDWH-A-300-63-4", Polos = 4, CorrenteA = 63, Curva = "", IcnKa = 10, TensaoV = 400, TipoClasse = @"Tipo A instantâneo", SensibilidadeMa = 300, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },

                // IDR RDWS AC: tetrapolar 400 V, 6 kA, 100 A, tipo AC.
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWS", Modelo = "RDWS-AC-30-100-4", Polos = 4, CorrenteA = 100, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = @"Tipo AC instantâneo", SensibilidadeMa = 30, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "IDR", Fabricante = "WEG", Linha = "RDWS", Modelo = "RDWS-AC-300-100-4", Polos = 4, CorrenteA = 100, Curva = "", IcnKa = 6, TensaoV = 400, TipoClasse = @"Tipo AC instantâneo", SensibilidadeMa = 300, Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 32-38", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                
                // SPW03 - DPS 3+1, 275 V
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "WEG", Linha = "SPW03", Modelo = "SPW03-275-12-CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 2", SensibilidadeMa = 0, UcV = 275, InKa = 5, ImaxKa = 12, UpV = 1.2, ProtecaoRetaguardaMaxA = 20, TipoProtecaoRetaguarda = "Disjuntor curva C", EsquemaLigacao = "3+1", GrupoCoordenacao = "WEG-SPW03-3+1", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 41-48", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "WEG", Linha = "SPW03", Modelo = "SPW03-275-20-CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 2", SensibilidadeMa = 0, UcV = 275, InKa = 10, ImaxKa = 20, UpV = 1.2, ProtecaoRetaguardaMaxA = 50, TipoProtecaoRetaguarda = "Disjuntor curva C", EsquemaLigacao = "3+1", GrupoCoordenacao = "WEG-SPW03-3+1", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 41-48", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "WEG", Linha = "SPW03", Modelo = "SPW03-275-45-CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 2", SensibilidadeMa = 0, UcV = 275, InKa = 20, ImaxKa = 45, UpV = 1.5, ProtecaoRetaguardaMaxA = 80, TipoProtecaoRetaguarda = "Disjuntor curva C", EsquemaLigacao = "3+1", GrupoCoordenacao = "WEG-SPW03-3+1", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 41-48", EsquemasAterramento = "TT;TN-S;TN-C-S" },
                new BelravelDispositivoCatalogoItem { Categoria = "DPS", Fabricante = "WEG", Linha = "SPW03", Modelo = "SPW03-275-60-12,5-CONJ-3+1", Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 1+2", SensibilidadeMa = 0, UcV = 275, InKa = 30, ImaxKa = 60, UpV = 1.5, ProtecaoRetaguardaMaxA = 100, TipoProtecaoRetaguarda = "Disjuntor curva C", EsquemaLigacao = "3+1", GrupoCoordenacao = "WEG-SPW03-3+1", Fonte = "WEG - Soluções Integradas para Instalações Elétricas, páginas 41-48", EsquemasAterramento = "TT;TN-S;TN-C-S" }
            };
        }
        /// <summary>
        /// Builds the combined catalog by calling each of the six builders once and appending its
        /// result, with no filtering, sorting or merging of equal models. Each call rebuilds every
        /// list from scratch, so callers that need the catalog repeatedly pay the full construction
        /// cost each time unless they keep the returned list. The builders are independent, so
        /// their order changes only the position of entries. It never changes which entries are
        /// present.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogosReais()
        {
            // Starts empty and grows only through AddRange. If any builder throws, the exception
            // propagates and no partial catalog is returned. A null result from a builder would
            // make AddRange throw ArgumentNullException.
            List<BelravelDispositivoCatalogoItem> catalogo = new List<BelravelDispositivoCatalogoItem>();
            // Entries from this first builder take the lowest indices. Any lookup over the merged
            // list that stops at the first match will therefore prefer entries from earlier
            // builders when two builders hold devices with equal ratings.
            catalogo.AddRange(CriarCatalogoSchneiderReal());
            // The 36 entries built above follow whatever the first builder returned. Their indices
            // in the merged list therefore shift whenever the length of that earlier list changes,
            // so code should not rely on fixed positions.
            catalogo.AddRange(CriarCatalogoWegReal());
            catalogo.AddRange(CriarCatalogoSiemensReal());
            catalogo.AddRange(CriarCatalogoAbbReal());
            catalogo.AddRange(CriarCatalogoSteckReal());
            // Appended last, so its entries take the highest indices and lose any first-match tie
            // against every earlier builder.
            catalogo.AddRange(CriarCatalogoClamperReal());
            // The returned list belongs to the caller. Duplicates across builders are kept,
            // because AddRange appends without comparing Modelo or any other field.
            return catalogo;
        }
    }
}
