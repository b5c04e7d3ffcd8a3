using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Lê o snapshot BELRAVEL_MEMORIAL_DIM_V1 que o Dimensionamento grava em Informações do projeto.
    /// Nunca lança: sem snapshot válido devolve um resultado indisponível com o motivo em Diagnostico.
    /// </summary>
    internal static class SnapshotMemorialDimensionamentoReader
    {
        private static readonly Guid SchemaGuid = new Guid("1D6D3722-76EB-4848-946C-81ED128612AB");
        private const string FieldName = "DadosMemorialDimensionamento";
        private const string Meta = "BELRAVEL_MEMORIAL_DIM_V1";

        public static SnapshotMemorialDimensionamento Ler(Document doc)
        {
            var snapshot = new SnapshotMemorialDimensionamento();
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                {
                    snapshot.Diagnostico = "Documento sem Informações do projeto.";
                    return snapshot;
                }

                Schema schema = Schema.Lookup(SchemaGuid);
                Field field = schema != null ? schema.GetField(FieldName) : null;
                if (schema == null || field == null)
                {
                    snapshot.Diagnostico = "Schema do snapshot não encontrado: o Dimensionamento ainda não foi salvo.";
                    return snapshot;
                }

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                string bruto = entity.IsValid() ? entity.Get<string>(field) : null;
                if (string.IsNullOrWhiteSpace(bruto))
                {
                    snapshot.Diagnostico = "Snapshot ausente em Informações do projeto.";
                    return snapshot;
                }

                string[] linhas = bruto.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (!string.Equals((linhas[0] ?? string.Empty).Trim(), Meta, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.Diagnostico = "Cabeçalho desconhecido: " + linhas[0];
                    return snapshot;
                }

                snapshot.Versao = linhas[0].Trim();
                foreach (string linha in linhas.Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    string[] campos = linha.Split('\t').Select(Decodificar).ToArray();
                    List<string[]> destino = ListaDoRegistro(snapshot, campos[0].Trim().ToUpperInvariant());
                    if (destino == null)
                    {
                        continue;
                    }

                    destino.Add(campos);
                    snapshot.TotalRegistros++;
                }

                // Como no Check de Circuitação, só há snapshot utilizável com circuitos ou entradas gerais.
                snapshot.Disponivel = snapshot.Circuitos.Count > 0 || snapshot.EntradasGerais.Count > 0;
                snapshot.Diagnostico = string.Format(CultureInfo.InvariantCulture,
                    "{0} registros: {1} circuitos, {2} entradas gerais, {3} fontes, {4} curtos de painel, {5} curtos, {6} proteções, {7} aterramentos, {8} seletividades",
                    snapshot.TotalRegistros, snapshot.Circuitos.Count, snapshot.EntradasGerais.Count, snapshot.FontesCurto.Count,
                    snapshot.CurtosPaineis.Count, snapshot.Curtos.Count, snapshot.ProtecoesPaineis.Count, snapshot.Aterramentos.Count,
                    snapshot.Seletividades.Count);
            }
            catch (Exception ex)
            {
                snapshot.Disponivel = false;
                snapshot.Diagnostico = "Falha ao ler o snapshot: " + ex.Message;
            }

            return snapshot;
        }

        private static List<string[]> ListaDoRegistro(SnapshotMemorialDimensionamento snapshot, string tipo)
        {
            switch (tipo)
            {
                case "CIRCUITO": return snapshot.Circuitos;
                case "MED_GERAL": return snapshot.EntradasGerais;
                case "FONTE_CC": return snapshot.FontesCurto;
                case "CURTO_PAINEL": return snapshot.CurtosPaineis;
                case "CURTO": return snapshot.Curtos;
                case "PROTECAO_PAINEL": return snapshot.ProtecoesPaineis;
                case "ATERRAMENTO": return snapshot.Aterramentos;
                case "SELETIVIDADE": return snapshot.Seletividades;
                default: return null;
            }
        }

        private static string Decodificar(string valor)
        {
            try
            {
                return Uri.UnescapeDataString(valor ?? string.Empty);
            }
            catch
            {
                return valor ?? string.Empty;
            }
        }
    }
}
