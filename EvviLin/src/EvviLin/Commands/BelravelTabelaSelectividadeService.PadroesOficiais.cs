using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal static partial class BelravelTabelaSelectividadeService
    {
        /// <summary>
        /// Tabelas do projetista somadas às tabelas oficiais. Com a base externa oficial presente,
        /// ela prevalece e as tabelas do projeto entram só onde não houver a mesma combinação; sem
        /// ela, as tabelas do projeto vêm primeiro e as tabelas de fabricante embutidas completam.
        /// </summary>
        public static List<BelravelTabelaSelectividadeItem> LerComPadroesOficiais(Document doc)
        {
            var projeto = Ler(doc).Where(x => x != null).ToList();
            var oficiais = BelravelBaseProtecaoExterna.LerSeletividade().Where(x => x != null).ToList();
            foreach (var oficial in oficiais)
                oficial.ImportadaProjetista = false;

            var lista = new List<BelravelTabelaSelectividadeItem>();
            if (oficiais.Count > 0)
            {
                lista.AddRange(oficiais);
                lista.AddRange(projeto.Where(x => !lista.Any(o => MesmaCombinacao(o, x))));
            }
            else
            {
                lista.AddRange(projeto);
                var padroes = CriarSchneiderReal().Concat(CriarSiemensReal()).Concat(CriarAbbReal());
                lista.AddRange(padroes.Where(x => !lista.Any(o => MesmaCombinacao(o, x))).ToList());
            }
            return lista;
        }

        private static bool MesmaCombinacao(BelravelTabelaSelectividadeItem a, BelravelTabelaSelectividadeItem b)
        {
            return MesmaCombinacao(a.Fabricante, a.ModeloMontante, a.ModeloJusante, a.TensaoV, b.Fabricante, b.ModeloMontante, b.ModeloJusante, b.TensaoV);
        }

        /// <summary>
        /// Mesmo fabricante, modelos e tensão (textos normalizados): a regra também serve às
        /// tabelas de cascata.
        /// </summary>
        internal static bool MesmaCombinacao(
            string fabricanteA, string montanteA, string jusanteA, double tensaoA,
            string fabricanteB, string montanteB, string jusanteB, double tensaoB)
        {
            return N(fabricanteA) == N(fabricanteB)
                && N(montanteA) == N(montanteB)
                && N(jusanteA) == N(jusanteB)
                && Math.Abs(tensaoA - tensaoB) <= 0.001;
        }
    }
}
