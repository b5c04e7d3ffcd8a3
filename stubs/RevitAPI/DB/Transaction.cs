// Stands in for Autodesk's Revit API (RevitAPI.dll): transactions, sub-transactions, groups and failure handling.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus estado = TransactionStatus.Uninitialized;
        private int inicio;
        private FailureHandlingOptions opcoes = new FailureHandlingOptions();

        public Transaction(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            doc = document;
        }

        public Transaction(Document document, string name) : this(document)
        {
            Nome = name;
        }

        internal string Nome { get; private set; }

        public TransactionStatus Start()
        {
            if (estado == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already been started.");
            if (doc.TransacaoAberta != null) throw new InvalidOperationException("Starting a new transaction is not permitted: another transaction is already open in the document.");
            if (string.IsNullOrEmpty(Nome)) throw new InvalidOperationException("The transaction has no name.");
            inicio = doc.PosicaoDesfazer;
            doc.TransacaoAberta = this;
            estado = TransactionStatus.Started;
            return estado;
        }

        /// <summary>
        /// Commit here runs no failure processing. A preprocessor given through
        /// SetFailureHandlingOptions is never called, and the status is always Committed. Revit
        /// runs the preprocessor while committing, and its outcome can change the result.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (estado != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            if (doc.SubTransacoesAbertas > 0) throw new InvalidOperationException("A sub-transaction is still open.");
            doc.TransacaoAberta = null;
            estado = TransactionStatus.Committed;
            doc.EsquecerDesfazer();
            return estado;
        }

        public TransactionStatus RollBack()
        {
            if (estado != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.DesfazerAte(inicio);
            doc.TransacaoAberta = null;
            doc.SubTransacoesAbertas = 0;
            estado = TransactionStatus.RolledBack;
            return estado;
        }

        public TransactionStatus GetStatus() { return estado; }
        public bool HasStarted() { return estado != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return estado == TransactionStatus.Committed || estado == TransactionStatus.RolledBack; }

        public FailureHandlingOptions GetFailureHandlingOptions() { return opcoes; }

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            opcoes = options;
        }

        public void Dispose()
        {
            if (estado == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus estado = TransactionStatus.Uninitialized;
        private int inicio;

        public SubTransaction(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            doc = document;
        }

        public TransactionStatus Start()
        {
            if (estado == TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has already been started.");
            if (doc.TransacaoAberta == null) throw new InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            inicio = doc.PosicaoDesfazer;
            doc.SubTransacoesAbertas++;
            estado = TransactionStatus.Started;
            return estado;
        }

        public TransactionStatus Commit()
        {
            if (estado != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            doc.SubTransacoesAbertas--;
            estado = TransactionStatus.Committed;
            return estado;
        }

        public TransactionStatus RollBack()
        {
            if (estado != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            doc.DesfazerAte(inicio);
            doc.SubTransacoesAbertas--;
            estado = TransactionStatus.RolledBack;
            return estado;
        }

        public TransactionStatus GetStatus() { return estado; }
        public bool HasStarted() { return estado != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return estado == TransactionStatus.Committed || estado == TransactionStatus.RolledBack; }

        public void Dispose()
        {
            if (estado == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus estado = TransactionStatus.Uninitialized;
        private int inicio;
        private TransactionGroup anterior;

        public TransactionGroup(Document document, string name)
        {
            if (document == null) throw new ArgumentNullException("document");
            doc = document;
            Nome = name;
        }

        internal string Nome { get; private set; }

        public TransactionStatus Start()
        {
            if (estado == TransactionStatus.Started) throw new InvalidOperationException("The transaction group has already been started.");
            if (doc.TransacaoAberta != null) throw new InvalidOperationException("A transaction group cannot be started inside an open transaction.");
            inicio = doc.PosicaoDesfazer;
            anterior = doc.GrupoAberto;
            doc.GrupoAberto = this;
            estado = TransactionStatus.Started;
            return estado;
        }

        private TransactionStatus Encerrar(TransactionStatus final)
        {
            if (estado != TransactionStatus.Started) throw new InvalidOperationException("The transaction group has not been started.");
            if (doc.TransacaoAberta != null) throw new InvalidOperationException("A transaction is still open inside the group.");
            if (final == TransactionStatus.RolledBack) doc.DesfazerAte(inicio);
            doc.GrupoAberto = anterior;
            estado = final;
            doc.EsquecerDesfazer();
            return estado;
        }

        /// <summary>
        /// Assimilate is the same as Commit in this stub: both end the group and keep the changes.
        /// Revit's Assimilate merges the group's transactions into one undo item, while Commit
        /// keeps them as separate items.
        /// </summary>
        public TransactionStatus Assimilate() { return Encerrar(TransactionStatus.Committed); }
        public TransactionStatus Commit() { return Encerrar(TransactionStatus.Committed); }
        public TransactionStatus RollBack() { return Encerrar(TransactionStatus.RolledBack); }

        public TransactionStatus GetStatus() { return estado; }
        public bool HasStarted() { return estado != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return estado == TransactionStatus.Committed || estado == TransactionStatus.RolledBack; }

        public void Dispose()
        {
            if (estado == TransactionStatus.Started && doc.TransacaoAberta == null) RollBack();
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }

        internal IFailuresPreprocessor Preprocessador { get; private set; }
        internal bool LimparAposDesfazer { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessador = preprocessor;
            return this;
        }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            LimparAposDesfazer = clearAfterRollback;
            return this;
        }
    }

    /// <summary>The stand-in posts no failures, so a preprocessor is never handed any.</summary>
    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> mensagens = new List<FailureMessageAccessor>();

        internal FailuresAccessor() { }

        public IList<FailureMessageAccessor> GetFailureMessages() { return mensagens.ToArray(); }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure == null || failure.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("The failure is not a warning.", "failure");
            mensagens.Remove(failure);
        }
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity severidade;

        internal FailureMessageAccessor(FailureSeverity severidade) { this.severidade = severidade; }

        public FailureSeverity GetSeverity() { return severidade; }
    }
}
