/*
 * Builds an in-memory catalogue of one manufacturer's protective devices as a flat list of
 * BelravelDispositivoCatalogoItem records, with no I/O or lookup logic. Every call constructs a
 * new list and new item objects, so a caller can sort, filter or edit its copy without affecting
 * other callers. The 54 entries fall into three groups by Categoria: 41 "Disjuntor" breakers, 11
 * "IDR" residual-current devices and 2 "DPS" surge protectors. Each group fills a different subset
 * of the item's properties, so code reading an item should branch on Categoria before trusting
 * fields such as SensibilidadeMa, Curva or the DPS-only voltage and current ratings.
 */
using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Returns the hard-coded catalogue as a mutable List. Entries stay in source order:
        /// grouped by product line, with ascending CorrenteA within each line. Modelo is not a
        /// unique key. "C16F44V160" appears twice, once with SensibilidadeMa=30 and once with 300,
        /// with different TipoClasse text. A lookup by Modelo alone can therefore match either
        /// entry, and telling them apart needs SensibilidadeMa or TipoClasse as well. Different
        /// lines also share ratings. For example, LV510307 (CVS100B) and LV516301 (CVS160B) are
        /// both 3-pole, 100 A, 25 kA, 415 V, so a search on ratings alone returns several
        /// candidates.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoSchneiderReal()
        {
            // Field conventions differ by group. Curva is "C" only for the Acti9 miniature
            // breakers and is the empty string for every other entry, so an empty Curva means no
            // curve letter applies, not missing data. IDR entries add SensibilidadeMa (30 or 300)
            // and a semicolon-separated EsquemasAterramento list such as "TT;TN-S;TN-C-S", which
            // must be split on ';' to test one earthing system. Breaker entries leave
            // SensibilidadeMa and EsquemasAterramento unset. DPS entries set CorrenteA=0 and
            // ProtecaoRetaguardaMaxA=0, add UcV, InKa, ImaxKa, UpV, EsquemaLigacao and
            // GrupoCoordenacao, and give the backup protection as text in TipoProtecaoRetaguarda.
            return new List<BelravelDispositivoCatalogoItem>
            {
                // -----------------------------
                // Disjuntores minidisjuntores
                // -----------------------------
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74106", Polos=1, CorrenteA=6, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74110", Polos=1, CorrenteA=10, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74116", Polos=1, CorrenteA=16, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74120", Polos=1, CorrenteA=20, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74125", Polos=1, CorrenteA=25, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74132", Polos=1, CorrenteA=32, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74140", Polos=1, CorrenteA=40, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74150", Polos=1, CorrenteA=50, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60N", Modelo="A9F74163", Polos=1, CorrenteA=63, Curva="C", IcnKa=10, TensaoV=230, TipoClasse="Minidisjuntor IEC 60898-1 / IEC 60947-2", Fonte="Schneider Electric - Catálogo Geral 2026, Acti9 iC60N 1P, curva C"},

                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84206", Polos=2, CorrenteA=6, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84210", Polos=2, CorrenteA=10, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84216", Polos=2, CorrenteA=16, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84220", Polos=2, CorrenteA=20, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84225", Polos=2, CorrenteA=25, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84232", Polos=2, CorrenteA=32, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84240", Polos=2, CorrenteA=40, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84250", Polos=2, CorrenteA=50, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 iC60H", Modelo="A9F84263", Polos=2, CorrenteA=63, Curva="C", IcnKa=30, TensaoV=230, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric - Selectivity, Cascading and Coordination Guide 2024 + referências oficiais Acti9"},

                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="Acti9 C120H", Modelo="A9N18459", Polos=2, CorrenteA=125, Curva="C", IcnKa=15, TensaoV=415, TipoClasse="Minidisjuntor IEC 60947-2", Fonte="Schneider Electric Brasil - A9N18459, Acti9 C120H 2P 125 A curva C, 15 kA em 380/415 Vca, IEC 60947-2"},

                // -----------------------------
                // Caixa moldada EasyPact CVS100B / CVS160B / CVS250B
                // -----------------------------
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510300", Polos=3, CorrenteA=16, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510301", Polos=3, CorrenteA=25, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510302", Polos=3, CorrenteA=32, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510303", Polos=3, CorrenteA=40, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510304", Polos=3, CorrenteA=50, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510305", Polos=3, CorrenteA=63, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510306", Polos=3, CorrenteA=80, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS100B", Modelo="LV510307", Polos=3, CorrenteA=100, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},

                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS160B", Modelo="LV516301", Polos=3, CorrenteA=100, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS160B", Modelo="LV516302", Polos=3, CorrenteA=125, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS160B", Modelo="LV516303", Polos=3, CorrenteA=160, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},

                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS250B", Modelo="LV525301", Polos=3, CorrenteA=160, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS250B", Modelo="LV525302", Polos=3, CorrenteA=200, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="EasyPact CVS250B", Modelo="LV525303", Polos=3, CorrenteA=250, Curva="", IcnKa=25, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo EasyPact CVS 2025, referências do catálogo"},

                // -----------------------------
                // ComPacT NSX160F / NSX250F
                // -----------------------------
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX160F", Modelo="C16F3TM080", Polos=3, CorrenteA=80, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX160F", Modelo="C16F3TM100", Polos=3, CorrenteA=100, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX160F", Modelo="C16F3TM125", Polos=3, CorrenteA=125, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX160F", Modelo="C16F3TM160", Polos=3, CorrenteA=160, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},

                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX250F", Modelo="C25F3TM125", Polos=3, CorrenteA=125, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX250F", Modelo="C25F3TM160", Polos=3, CorrenteA=160, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX250F", Modelo="C25F3TM200", Polos=3, CorrenteA=200, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},
                new BelravelDispositivoCatalogoItem { Categoria="Disjuntor", Fabricante="Schneider Electric", Linha="ComPacT NSX250F", Modelo="C25F3TM250", Polos=3, CorrenteA=250, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Caixa moldada TM-D", Fonte="Schneider Electric - Catálogo ComPacT NSX e NSXm 2022, referências do catálogo"},

                // -----------------------------
                // IDR - Acti9 iID
                // -----------------------------
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID", Modelo="A9R51240", Polos=2, CorrenteA=40, Curva="", IcnKa=10, TensaoV=230, TipoClasse="Tipo A instantâneo", SensibilidadeMa=30, Fonte="Schneider Electric - referência oficial A9R51240", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID", Modelo="A9R51263", Polos=2, CorrenteA=63, Curva="", IcnKa=10, TensaoV=230, TipoClasse="Tipo A instantâneo", SensibilidadeMa=30, Fonte="Schneider Electric - referência oficial A9R51263", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID", Modelo="A9R51463", Polos=4, CorrenteA=63, Curva="", IcnKa=10, TensaoV=415, TipoClasse="Tipo A instantâneo", SensibilidadeMa=30, Fonte="Schneider Electric - referência oficial A9R51463", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID", Modelo="A9R21491", Polos=4, CorrenteA=100, Curva="", IcnKa=10, TensaoV=415, TipoClasse="Tipo A instantâneo", SensibilidadeMa=30, Fonte="Schneider Electric - referência oficial A9R21491", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID", Modelo="A9R25491", Polos=4, CorrenteA=100, Curva="", IcnKa=10, TensaoV=415, TipoClasse="Tipo A seletivo S", SensibilidadeMa=300, Fonte="Schneider Electric - referência oficial A9R25491", EsquemasAterramento="TT;TN-S;TN-C-S"},

                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID 125A", Modelo="A9R21492", Polos=4, CorrenteA=125, Curva="", IcnKa=10, TensaoV=400, TipoClasse="Tipo A instantâneo", SensibilidadeMa=30, Fonte="Schneider Electric - Catálogo Geral 2026, D33, ref. A9R21492", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID 125A", Modelo="A9R24492", Polos=4, CorrenteA=125, Curva="", IcnKa=10, TensaoV=400, TipoClasse="Tipo A instantâneo", SensibilidadeMa=300, Fonte="Schneider Electric - Catálogo Geral 2026, D33, ref. A9R24492", EsquemasAterramento="TT;TN-S;TN-C-S"},
                new BelravelDispositivoCatalogoItem { Categoria="IDR", Fabricante="Schneider Electric", Linha="Acti9 iID 125A", Modelo="A9R25492", Polos=4, CorrenteA=125, Curva="", IcnKa=10, TensaoV=400, TipoClasse="Tipo A seletivo S", SensibilidadeMa=300, Fonte="Schneider Electric - Catálogo Geral 2026, D33, ref. A9R25492", EsquemasAterramento="TT;TN-S;TN-C-S"},

                // -----------------------------
                // IDR - ComPacT NSX com MICROLOGIC Vigi
                // -----------------------------
                new BelravelDispositivoCatalogoItem
                {
                    Categoria="IDR", Fabricante="Schneider Electric", Linha="ComPacT NSX160F MicroLogic Vigi 4.2", Modelo="C16F44V160",
                    Polos=4, CorrenteA=160, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Tipo A instantâneo - MicroLogic Vigi 4.2",
                    SensibilidadeMa=30,
                    Fonte="Schneider Electric - Catálogo Geral 2026, E41/E64-E77, ref. C16F44V160; IΔn ajustado em 30 mA e IΔt=0 s",
                    EsquemasAterramento="TT;TN-S;TN-C-S"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria="IDR", Fabricante="Schneider Electric", Linha="ComPacT NSX160F MicroLogic Vigi 4.2", Modelo="C16F44V160",
                    Polos=4, CorrenteA=160, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Tipo A seletivo S - MicroLogic Vigi 4.2",
                    SensibilidadeMa=300,
                    Fonte="Schneider Electric - Catálogo Geral 2026, E41/E64-E77, ref. C16F44V160; IΔn=300 mA com temporização intencional",
                    EsquemasAterramento="TT;TN-S;TN-C-S"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria="IDR", Fabricante="Schneider Electric", Linha="ComPacT NSX160 MicroLogic Vigi 7.2 E", Modelo="C1647E160",
                    Polos=4, CorrenteA=160, Curva="", IcnKa=36, TensaoV=415, TipoClasse="Tipo A seletivo S - MicroLogic Vigi 7.2 E",
                    SensibilidadeMa=300,
                    Fonte="Schneider Electric - Catálogo Geral 2026, E43/E77, ref. C1647E160; proteção LSIR e medição",
                    EsquemasAterramento="TT;TN-S;TN-C-S"
                },

                // -----------------------------
                // DPS - Acti9 iQuick PF10
                // -----------------------------
                new BelravelDispositivoCatalogoItem
                {
                    Categoria="DPS", Fabricante="Schneider Electric", Linha="Acti9 iQuick PF10", Modelo="A9L16617",
                    Polos=2, CorrenteA=0, Curva="", TensaoV=230, TipoClasse="Tipo 2", IcnKa=6, SensibilidadeMa=0,
                    UcV=275, InKa=5, ImaxKa=10, UpV=1.5,
                    ProtecaoRetaguardaMaxA=0, TipoProtecaoRetaguarda="Disjuntor integrado",
                    EsquemaLigacao="1P+N", GrupoCoordenacao="iQuick PF10",
                    Fonte="Schneider Electric - Catálogo Geral 2026, D12, ref. A9L16617",
                    EsquemasAterramento="TT;TN-S;TN-C-S"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria="DPS", Fabricante="Schneider Electric", Linha="Acti9 iQuick PF10", Modelo="A9L16618",
                    Polos=4, CorrenteA=0, Curva="", TensaoV=400, TipoClasse="Tipo 2", IcnKa=6, SensibilidadeMa=0,
                    UcV=275, InKa=5, ImaxKa=10, UpV=1.5,
                    ProtecaoRetaguardaMaxA=0, TipoProtecaoRetaguarda="Disjuntor integrado",
                    EsquemaLigacao="3P+N", GrupoCoordenacao="iQuick PF10",
                    Fonte="Schneider Electric - Catálogo Geral 2026, D12, ref. A9L16618",
                    EsquemasAterramento="TT;TN-S;TN-C-S"
                }
            };
        }
    }
}
