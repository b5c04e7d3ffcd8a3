/*
 * Supplies part of a static service: shared static state, two hard-coded device catalogs, the
 * Revit Extensible Storage schema and small conversion helpers. Every static field is shared by
 * all callers in the process, and all maps and sets compare keys with ordinal ignore-case rules.
 * CriarCatalogoClamperReal and CriarCatalogoTeste build a fresh list of catalog items on each
 * call, the second using NovoDisjuntorTeste for its breaker rows. ObterSchema returns the
 * registered schema or registers it, and Enc, Dec, Dbl and Int turn values into strings and back,
 * returning empty, zero or a default instead of throwing on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Single static lock object for the whole class, so any code that locks on it waits for
        /// every other holder, whichever document or call it belongs to.
        /// </summary>
        private static readonly object CoerenciaLock = new object();

        /// <summary>
        /// String-to-string map with ordinal ignore-case keys, so "QD1" and "qd1" read and
        /// overwrite the same entry; being static, it outlives any one command run.
        /// </summary>
        private static readonly Dictionary<string, string> FabricantePorPainel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-key string preference map; like the three maps below it, it uses ordinal ignore-case
        /// keys and lives for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, string> PreferenciaCatalogoDisjuntorPorDocumento = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same shape as the map above, kept apart so each category's value can be set and cleared
        /// without touching the others.
        /// </summary>
        private static readonly Dictionary<string, string> PreferenciaCatalogoIdrPorDocumento = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Separate map from the previous one, so a value stored here never shadows or replaces an
        /// entry in that one, even under the same key.
        /// </summary>
        private static readonly Dictionary<string, string> PreferenciaCatalogoIdrPrincipalPorDocumento = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last of the per-key preference maps; static and case-insensitive like the others.
        /// </summary>
        private static readonly Dictionary<string, string> PreferenciaCatalogoDpsPorDocumento = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Revit identifies an Extensible Storage schema by its GUID, so this value must stay
        /// fixed; changing it would leave data already saved under the old schema unreachable
        /// through the new one.
        /// </summary>
        private static readonly Guid PreferenciasCatalogoSchemaGuid = new Guid("E2F973B0-2C63-4DF4-A80F-276B08619D29");
        /// <summary>
        /// Case-insensitive set of keys; a HashSet ignores duplicate adds, so adding a key that is
        /// already present changes nothing and returns false.
        /// </summary>
        private static readonly HashSet<string> PreferenciasPersistentesCarregadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A second fixed schema GUID, distinct from the one above, so the two kinds of stored data
        /// live in separate Revit schemas.
        /// </summary>
        private static readonly Guid PreferenciaIdrPrincipalSchemaGuid = new Guid("D9F2B52D-74D2-4BE6-A94E-34A1D748A2C7");
        /// <summary>
        /// Case-insensitive key set paired with the schema GUID above, in the same way the earlier
        /// set pairs with its GUID.
        /// </summary>
        private static readonly HashSet<string> PreferenciaIdrPrincipalPersistidaCarregada = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// GUID of the schema that ObterSchema looks up or builds; it must not change once
        /// documents hold entities written with it.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("6A5EE0EC-47BE-4A9D-AC4B-2E32D9A80D71");

        /// <summary>
        /// Builds a new list on every call, so a caller may sort, filter or change the items
        /// without affecting other callers. It holds 20 surge protector (DPS) entries: 12
        /// single-pole Type 2 modules covering Uc 175 to 460 V, six 2+1 or 3+1 sets and two
        /// single-pole Type 1+2 modules.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoClamperReal()
        {
            // Across all these entries, CorrenteA, IcnKa and Curva stay at 0 or empty and TensaoV
            // stays 400 while UcV varies, so code that selects a surge protector by voltage must
            // read UcV, not TensaoV.
            return new List<BelravelDispositivoCatalogoItem>
            {
                // -------------------------------------------------
                // CLAMPER FRONT - DPS MONOPOLARES
                // -------------------------------------------------

                // 175 V
                new BelravelDispositivoCatalogoItem
                {
                    // In each entry Polos follows the wiring: 1 for "Módulo monopolar", 3 for
                    // "2+1" and 4 for "3+1". GrupoCoordenacao separates Type 2 from Type 1+2 and
                    // the set types, and EsquemasAterramento is a semicolon-separated list; the
                    // 2+1 sets list only TT, TN-S and TN-C-S.
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014293 - CLAMPER Front 175V 20kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 175, InKa = 10, ImaxKa = 20, UpV = 0.8, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014294 - CLAMPER Front 175V 45kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 175, InKa = 20, ImaxKa = 45, UpV = 1.2, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },

                // 275 V
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014295 - CLAMPER Front 275V 20kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 10, ImaxKa = 20, UpV = 1.2, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014610 - CLAMPER Front 275V 30kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 10, ImaxKa = 30, UpV = 1.2, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014651 - CLAMPER Front 275V 40kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 20, ImaxKa = 40, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica; Produto sob consulta no manual"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014296 - CLAMPER Front 275V 45kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 20, ImaxKa = 45, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },

                // 320/385/460 V
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014297 - CLAMPER Front 320V 20kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 320, InKa = 10, ImaxKa = 20, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014298 - CLAMPER Front 320V 45kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 320, InKa = 20, ImaxKa = 45, UpV = 1.8, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014299 - CLAMPER Front 385V 20kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 385, InKa = 10, ImaxKa = 20, UpV = 1.8, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014300 - CLAMPER Front 385V 45kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 385, InKa = 20, ImaxKa = 45, UpV = 2.0, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014301 - CLAMPER Front 460V 20kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 460, InKa = 10, ImaxKa = 20, UpV = 2.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "014302 - CLAMPER Front 460V 45kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 460, InKa = 20, ImaxKa = 45, UpV = 2.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "CLAMPER Front - Manual de Instalação / ficha técnica"
                },

                // -------------------------------------------------
                // CONJUNTOS 2+1 E 3+1 CLAMPER FRONT
                // -------------------------------------------------

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front 275V 20kA CONJ-2+1",
                    Polos = 3, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 10, ImaxKa = 20, UpV = 1.2, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "2+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2-2+1", EsquemasAterramento = "TT;TN-S;TN-C-S",
                    Fonte = "CLAMPER Front - ficha técnica/manual: módulos monopolares podem ser ligados entre fase-neutro, fase-PE e neutro-PE; composição BELRAVEL 2F+N em 2+1 com três módulos da mesma tensão e classe"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front 275V 45kA CONJ-2+1",
                    Polos = 3, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 20, ImaxKa = 45, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "2+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2-2+1", EsquemasAterramento = "TT;TN-S;TN-C-S",
                    Fonte = "CLAMPER Front - ficha técnica/manual: módulos monopolares podem ser ligados entre fase-neutro, fase-PE e neutro-PE; composição BELRAVEL 2F+N em 2+1 com três módulos da mesma tensão e classe"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front Classe I+II 275V 60kA CONJ-2+1",
                    Polos = 3, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 1+2",
                    UcV = 275, InKa = 20, ImaxKa = 60, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "2+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T1T2-2+1", EsquemasAterramento = "TT;TN-S;TN-C-S",
                    Fonte = "CLAMPER Front - ficha técnica/manual: módulos monopolares podem ser ligados entre fase-neutro, fase-PE e neutro-PE; composição BELRAVEL 2F+N em 2+1 com três módulos da mesma tensão e classe"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front 275V 20kA CONJ-3+1",
                    Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 10, ImaxKa = 20, UpV = 1.2, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "3+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2-3+1", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "Manual CLAMPER Front; conjunto 3+1 formado por módulos monopolares"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front 275V 45kA CONJ-3+1",
                    Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 2",
                    UcV = 275, InKa = 20, ImaxKa = 45, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "3+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T2-3+1", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "Manual CLAMPER Front; conjunto 3+1 formado por módulos monopolares"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front Classe I+II 275V 60kA CONJ-3+1",
                    Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 1+2",
                    UcV = 275, InKa = 20, ImaxKa = 60, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "3+1",
                    GrupoCoordenacao = "CLAMPER-FRONT-T1T2-3+1", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "Manual CLAMPER Front; Iimp 12,5 kA; conjunto 3+1 formado por módulos monopolares"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front Classe I+II 175V 60kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 1+2",
                    UcV = 175, InKa = 20, ImaxKa = 60, UpV = 1.4, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T1T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "Manual de Instalação CLAMPER Front; código comercial não identificado no trecho técnico utilizado"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Clamper", Linha = "CLAMPER Front", Modelo = "CLAMPER Front Classe I+II 275V 60kA",
                    Polos = 1, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo 1+2",
                    UcV = 275, InKa = 20, ImaxKa = 60, UpV = 1.5, ProtecaoRetaguardaMaxA = 100,
                    TipoProtecaoRetaguarda = "Fusível gL/gG; Diazed retardado 63 A ou NH até 100 A", EsquemaLigacao = "Módulo monopolar",
                    GrupoCoordenacao = "CLAMPER-FRONT-T1T2", EsquemasAterramento = "TN;TN-C;TN-C-S;TN-S;TT;IT",
                    Fonte = "Manual de Instalação CLAMPER Front; código comercial não identificado no trecho técnico utilizado"
                }
            };
        }

        /// <summary>
        /// Returns a new fictitious catalog of 20 items on every call: 15 breakers built by
        /// NovoDisjuntorTeste, 3 residual-current devices (IDR) rated 30, 300 and 1000 mA, and 2
        /// four-pole 3+1 surge protectors in one coordination group.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> CriarCatalogoTeste()
        {
            // The breaker rows split by size: 2-pole 230 V "Minidisjuntor" from 6 to 63 A, then
            // 3-pole 415 V "Caixa moldada" from 80 to 250 A, with IcnKa rising from 6 to 25 kA.
            // Unlike the Clamper entries, the test surge protectors set TensaoV equal to UcV, 275.
            return new List<BelravelDispositivoCatalogoItem>
            {
                NovoDisjuntorTeste("TEM-C6-2P", 2, 6, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C10-2P", 2, 10, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C16-2P", 2, 16, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C20-2P", 2, 20, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C25-2P", 2, 25, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C32-2P", 2, 32, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C40-2P", 2, 40, 6, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C50-2P", 2, 50, 10, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEM-C63-2P", 2, 63, 10, 230, "Minidisjuntor"),
                NovoDisjuntorTeste("TEP-C80-3P", 3, 80, 10, 415, "Caixa moldada"),
                NovoDisjuntorTeste("TEP-C100-3P", 3, 100, 10, 415, "Caixa moldada"),
                NovoDisjuntorTeste("TEP-C125-3P", 3, 125, 10, 415, "Caixa moldada"),
                NovoDisjuntorTeste("TEP-C160-3P", 3, 160, 10, 415, "Caixa moldada"),
                NovoDisjuntorTeste("TEP-C200-3P", 3, 200, 15, 415, "Caixa moldada"),
                NovoDisjuntorTeste("TEP-C250-3P", 3, 250, 25, 415, "Caixa moldada"),

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "IDR", Fabricante = "Teste Electric", Linha = "TE Residual", Modelo = "TER-A40-30-2P",
                    Polos = 2, CorrenteA = 40, Curva = "", IcnKa = 0, TensaoV = 230, TipoClasse = "Tipo A instantâneo",
                    SensibilidadeMa = 30, UcV = 0, InKa = 0, ImaxKa = 0,
                    Fonte = "Catálogo fictício de teste"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "IDR", Fabricante = "Teste Electric", Linha = "TE Residual", Modelo = "TER-S160-300-4P",
                    Polos = 4, CorrenteA = 160, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo A seletivo S",
                    SensibilidadeMa = 300, UcV = 0, InKa = 0, ImaxKa = 0,
                    Fonte = "Catálogo fictício de teste"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "IDR", Fabricante = "Teste Electric", Linha = "TE Residual", Modelo = "TER-S200-1000-4P",
                    Polos = 4, CorrenteA = 200, Curva = "", IcnKa = 0, TensaoV = 400, TipoClasse = "Tipo A seletivo S",
                    SensibilidadeMa = 1000, UcV = 0, InKa = 0, ImaxKa = 0,
                    Fonte = "Catálogo fictício de teste"
                },

                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Teste Electric", Linha = "TE Surge", Modelo = "TES-T1T2-275-25",
                    Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 1+2",
                    SensibilidadeMa = 0, UcV = 275, InKa = 25, ImaxKa = 50, UpV = 1.5, ProtecaoRetaguardaMaxA = 160,
                    TipoProtecaoRetaguarda = "Disjuntor", EsquemaLigacao = "3+1",
                    GrupoCoordenacao = "TE-SURGE-A", EsquemasAterramento = "TT;TN-S;TN-C-S",
                    Fonte = "Catálogo fictício de teste"
                },
                new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS", Fabricante = "Teste Electric", Linha = "TE Surge", Modelo = "TES-T2-275-20",
                    Polos = 4, CorrenteA = 0, Curva = "", IcnKa = 0, TensaoV = 275, TipoClasse = "Tipo 2",
                    SensibilidadeMa = 0, UcV = 275, InKa = 20, ImaxKa = 40, UpV = 1.5, ProtecaoRetaguardaMaxA = 160,
                    TipoProtecaoRetaguarda = "Disjuntor", EsquemaLigacao = "3+1",
                    GrupoCoordenacao = "TE-SURGE-A", EsquemasAterramento = "TT;TN-S;TN-C-S",
                    Fonte = "Catálogo fictício de teste"
                }
            };
        }

        /// <summary>
        /// Fills the fields shared by every test breaker and takes only the varying ones as
        /// arguments. Linha is chosen from the pole count: at most 2 poles gives "TE Mini", more
        /// gives "TE Power". For ("TEP-C80-3P", 3, 80, 10, 415, "Caixa moldada"), 3 &gt; 2, so
        /// Linha is "TE Power".
        /// </summary>
        private static BelravelDispositivoCatalogoItem NovoDisjuntorTeste(string modelo, int polos, double correnteA, double icnKa, double tensaoV, string tipoClasse)
        {
            // Curva is always "C". SensibilidadeMa, UcV, InKa and ImaxKa are set to 0 because they
            // belong to IDR and surge protector rows; fields not listed here keep the item type's
            // own initial values.
            return new BelravelDispositivoCatalogoItem
            {
                Categoria = "Disjuntor",
                Fabricante = "Teste Electric",
                Linha = polos <= 2 ? "TE Mini" : "TE Power",
                Modelo = modelo,
                Polos = polos,
                CorrenteA = correnteA,
                Curva = "C",
                IcnKa = icnKa,
                TensaoV = tensaoV,
                TipoClasse = tipoClasse,
                SensibilidadeMa = 0,
                UcV = 0,
                InKa = 0,
                ImaxKa = 0,
                Fonte = "Catálogo fictício de teste"
            };
        }

        /// <summary>
        /// Returns the schema for SchemaGuid, registering it on first use. The lookup must come
        /// first, so later calls in the same session reuse the registered schema instead of
        /// building a second one under the same GUID.
        /// </summary>
        private static Schema ObterSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            // The builder defines one string field, named by FieldName, so each entity under this
            // schema stores one string value.
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("BELRAVEL_Catalogo_Dispositivos");
            // Public read and write access lets any add-in, not only this one, read and write
            // entities under this schema.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            // Finish registers the schema in the session, which is why the next Schema.Lookup
            // above finds it and returns early.
            return builder.Finish();
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes, then as Base64, so the stored result holds only Base64
        /// characters whatever the input has in it, such as semicolons or line breaks. Null is
        /// treated as "" and encodes to "". For example, "A" becomes the single byte 0x41 and then
        /// "QQ==".
        /// </summary>
        private static string Enc(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Reverses Enc: Base64 to bytes, then UTF-8 to text, so Dec(Enc(x)) gives back x. Null
        /// gives "", and malformed Base64 makes Convert throw, which the catch turns into "". An
        /// empty result therefore cannot tell bad data apart from an empty original.
        /// </summary>
        private static string Dec(string s)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
            }
            catch
            {
                // Every exception is swallowed here, so a caller reading stored data never sees a
                // failure, only an empty string.
                return "";
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so the decimal separator is always '.', whatever the
        /// user's locale: "1.5" gives 1.5. Null, empty or unparsable text gives 0, which a caller
        /// cannot tell apart from a stored zero.
        /// </summary>
        private static double Dbl(string s)
        {
            double valor;
            // NumberStyles.Any also accepts surrounding spaces, a leading sign, an exponent and
            // group separators, so "2E3" parses to 2000.
            if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
            {
                return 0;
            }
            return valor;
        }

        /// <summary>
        /// Like Dbl, but for integers, and the caller chooses the fallback value through padrao.
        /// With NumberStyles.Any, "12.0" parses to 12, while "12.5", text that is not a number and
        /// values outside the int range such as "3000000000" all return padrao.
        /// </summary>
        private static int Int(string s, int padrao)
        {
            int valor;
            // TryParse never throws; null also fails here and falls back to padrao.
            if (!int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
            {
                return padrao;
            }
            return valor;
        }

        /// <summary>
        /// Tally of how many circuits fall into each outcome of an automatic selectivity check. The
        /// counters are plain settable integers, and nothing here makes them add up to Circuitos.
        /// </summary>
        private sealed class BelravelCoberturaSeletividadeAutomatica
        {
            public int Circuitos { get; set; }

            /// <summary>
            /// Circuits counted as fully proven; this value adds into Comprovados.
            /// </summary>
            public int Total { get; set; }

            /// <summary>
            /// Circuits counted as partly proven; they also count as proven in Comprovados.
            /// </summary>
            public int Parcial { get; set; }

            public int CapacidadePropriaSemSeletividade { get; set; }

            public int SomenteCascata { get; set; }

            public int Pendentes { get; set; }

            public int Inviaveis { get; set; }

            /// <summary>
            /// Computed on each read from Total and Parcial and never stored, so it always follows
            /// them. For example, Total 3 and Parcial 2 give 5.
            /// </summary>
            public int Comprovados
            {
                get { return Total + Parcial; }
            }

            /// <summary>
            /// True only when at least one circuit exists and the proven count equals it exactly.
            /// Circuitos 5 with Total 3 and Parcial 2 gives true. Circuitos 0 gives false even
            /// though 0 equals 0, and Total plus Parcial above Circuitos also gives false.
            /// </summary>
            public bool TodosComprovados
            {
                get { return Circuitos > 0 && Comprovados == Circuitos; }
            }
        }
    }
}
