using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using EvviLin.Commands;
using Xunit;
using Xunit.Abstractions;

namespace EvviLin.Tests
{
    public class CheckExploracaoTests
    {
        private readonly ITestOutputHelper _out;
        public CheckExploracaoTests(ITestOutputHelper o) { _out = o; }

        private static Document Abrir(string nome, [CallerFilePath] string fonte = "")
        {
            return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(Path.Combine(Path.GetDirectoryName(fonte), "Models", nome));
        }

        [Theory]
        [InlineData("CheckInfraLimpo.json")]
        [InlineData("CheckInfraFalhas.json")]
        public void Dump(string modelo)
        {
            var doc = Abrir(modelo);
            var r = CmdCheckEletrico.ExecutarVerificacoesInfra(doc, null);
            _out.WriteLine("INFRA score " + r.ScoreProjeto);
            foreach (var a in r.Alertas) _out.WriteLine(a.Severidade + " | " + a.Tipo + " | " + a.ElementIdValue + " | " + a.Elemento);
            var e = CmdCheckEletrico.ExecutarVerificacoes(doc, null);
            _out.WriteLine("ELETRICO score " + e.ScoreProjeto);
            foreach (var a in e.Alertas) _out.WriteLine(a.Severidade + " | " + a.Tipo + " | " + a.ElementIdValue + " | " + a.Elemento);
            var c = CmdCheckCircuitacao.ExecutarVerificacoes(doc, null);
            _out.WriteLine("CIRC score " + c.ScoreProjeto);
            foreach (var a in c.Alertas) _out.WriteLine(a.Severidade + " | " + a.Tipo + " | " + a.ElementIdValue + " | " + a.Elemento);
        }
    }
}
