// Stand-in for the Revit API (not Revit): transactions over the in-memory document; a rollback restores what Start captured.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>What a transaction captures at Start so that RollBack can restore it.</summary>
    internal sealed class DocumentSnapshot
    {
        private readonly Document _document;
        private readonly List<Element> _elements;
        private readonly List<(Element Element, string Name, bool Pinned, List<Parameter> Parameters)> _states;
        private readonly List<(Parameter Parameter, object Value, bool HasValue)> _values;

        public DocumentSnapshot(Document document)
        {
            _document = document;
            _elements = document.SnapshotElements();
            // Only each element's name, pinned flag, parameter list and parameter values are
            // captured, so a rollback in this stub keeps other changes, such as a new location or
            // boundary, unlike Revit, which undoes every change made in the transaction.
            _states = _elements.Select(e => (e, e.Name, e.Pinned, e.Parameters.ToList())).ToList();
            _values = _elements.SelectMany(e => e.Parameters).Select(p => (p, p.RawValue, p.HasValue)).ToList();
        }

        public void Restore()
        {
            _document.RestoreElements(_elements);
            foreach (var state in _states)
            {
                state.Element.Name = state.Name;
                state.Element.Pinned = state.Pinned;
                state.Element.Parameters.Clear();
                state.Element.Parameters.AddRange(state.Parameters);
            }
            foreach (var value in _values)
            {
                value.Parameter.RawValue = value.Value;
                value.Parameter.HasValue = value.HasValue;
            }
        }
    }

    public class Transaction : IDisposable
    {
        private DocumentSnapshot _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            Document = document ?? throw new Exceptions.ArgumentNullException("document");
            Name = name;
        }

        public Document Document { get; }
        public string Name { get; private set; }
        public string GetName() => Name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;

        public TransactionStatus Start(string name)
        {
            Name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(Name)) throw new Exceptions.InvalidOperationException("The transaction has no name.");
            if (Document.OpenTransaction != null) throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            _snapshot = new DocumentSnapshot(Document);
            Document.OpenTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            // Commit in this stub always succeeds with Committed, while Revit runs failure
            // handling here and can return another status such as RolledBack.
            _snapshot = null;
            Document.OpenTransaction = null;
            _status = TransactionStatus.Committed;
            return _status;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _snapshot.Restore();
            _snapshot = null;
            Document.OpenTransaction = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
