// Stand-in for the distributed transaction coordinator (MSDTC), which these machines lack. Mono's
// System.Transactions can't promote a transaction to a distributed one, and its single-connection
// commit rolls back a disposed clone of the transaction. This assembly takes the place of
// System.Transactions when MONO_PATH names its folder. A TransactionScope accepts every SqlClient
// connection opened in it (each begins a transaction of its own on its server); disposed after
// Complete, it commits them one after another, else it rolls them all back. There is no two-phase
// commit: a connection that fails to commit ends the run, and the ones after it are rolled back.
// Only the members that the project's code and Mono's System.Data call are here.
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Transactions
{
    public enum IsolationLevel
    {
        Serializable,
        RepeatableRead,
        ReadCommitted,
        ReadUncommitted,
        Snapshot,
        Chaos,
        Unspecified
    }

    public enum TransactionScopeOption
    {
        Required,
        RequiresNew,
        Suppress
    }

    public enum TransactionStatus
    {
        Active,
        Committed,
        Aborted,
        InDoubt
    }

    public struct TransactionOptions
    {
        public IsolationLevel IsolationLevel { get; set; }
    }

    public class TransactionException : SystemException
    {
        public TransactionException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class TransactionAbortedException : TransactionException
    {
        public TransactionAbortedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class TransactionPromotionException : TransactionException
    {
        public TransactionPromotionException(string message, Exception innerException) : base(message, innerException) { }
    }

    public interface ITransactionPromoter
    {
        byte[] Promote();
    }

    public interface IPromotableSinglePhaseNotification : ITransactionPromoter
    {
        void Initialize();
        void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment);
        void Rollback(SinglePhaseEnlistment singlePhaseEnlistment);
    }

    /// <summary>One connection's part in a transaction, and the outcome that the connection reports.</summary>
    public class SinglePhaseEnlistment
    {
        internal readonly IPromotableSinglePhaseNotification Notification;
        internal TransactionStatus Outcome = TransactionStatus.Active;
        internal Exception Error;

        internal SinglePhaseEnlistment(IPromotableSinglePhaseNotification notification)
        {
            Notification = notification;
        }

        public void Committed() { Outcome = TransactionStatus.Committed; }

        public void Aborted() { Outcome = TransactionStatus.Aborted; }

        public void Aborted(Exception e)
        {
            Outcome = TransactionStatus.Aborted;
            Error = e;
        }

        public void InDoubt(Exception e)
        {
            Outcome = TransactionStatus.InDoubt;
            Error = e;
        }
    }

    public delegate void TransactionCompletedEventHandler(object sender, TransactionEventArgs e);

    public class TransactionEventArgs : EventArgs
    {
        private readonly Transaction _transaction;

        internal TransactionEventArgs(Transaction transaction)
        {
            _transaction = transaction;
        }

        public Transaction Transaction
        {
            get { return _transaction; }
        }
    }

    public class TransactionInformation
    {
        private readonly Coordinator _coordinator;

        internal TransactionInformation(Coordinator coordinator)
        {
            _coordinator = coordinator;
        }

        public TransactionStatus Status
        {
            get { return _coordinator.Status; }
        }
    }

    public static class TransactionInterop
    {
        public static byte[] GetExportCookie(Transaction transaction, byte[] whereabouts)
        {
            throw new TransactionPromotionException("No distributed transaction coordinator runs here; the transaction can't be promoted.", null);
        }
    }

    /// <summary>The state that a transaction and all its clones share.</summary>
    internal sealed class Coordinator
    {
        internal readonly IsolationLevel IsolationLevel;
        internal readonly List<SinglePhaseEnlistment> Enlistments = new List<SinglePhaseEnlistment>();
        internal TransactionStatus Status = TransactionStatus.Active;
        internal bool AbortRequested;
        internal TransactionCompletedEventHandler Completed;

        internal Coordinator(IsolationLevel isolationLevel)
        {
            IsolationLevel = isolationLevel;
        }

        /// <summary>Commits each connection in turn, or rolls all back; then tells the connections' pool.</summary>
        internal void End(Transaction transaction, bool commit)
        {
            // A joined scope left without Complete has already doomed the transaction.
            bool committing = commit && !AbortRequested;
            Exception error = null;
            foreach (SinglePhaseEnlistment enlistment in Enlistments)
            {
                if (committing && error == null)
                {
                    enlistment.Notification.SinglePhaseCommit(enlistment);
                    if (enlistment.Outcome != TransactionStatus.Committed)
                    {
                        error = enlistment.Error ?? new TransactionException("A connection of the transaction did not commit.", null);
                    }
                }
                else
                {
                    enlistment.Notification.Rollback(enlistment);
                }
            }
            Status = committing && error == null ? TransactionStatus.Committed : TransactionStatus.Aborted;
            if (Completed != null)
            {
                Completed(transaction, new TransactionEventArgs(transaction));
            }
            if (commit && Status == TransactionStatus.Aborted)
            {
                throw new TransactionAbortedException("The transaction has aborted.", error);
            }
        }
    }

    public class Transaction : IDisposable
    {
        [ThreadStatic]
        private static Transaction _current;

        internal readonly Coordinator Coordinator;

        internal Transaction(Coordinator coordinator)
        {
            Coordinator = coordinator;
        }

        /// <summary>The ambient transaction of this thread.</summary>
        public static Transaction Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public IsolationLevel IsolationLevel
        {
            get { return Coordinator.IsolationLevel; }
        }

        public TransactionInformation TransactionInformation
        {
            get { return new TransactionInformation(Coordinator); }
        }

        public event TransactionCompletedEventHandler TransactionCompleted
        {
            add { Coordinator.Completed += value; }
            remove { Coordinator.Completed -= value; }
        }

        /// <summary>Takes the connection into the transaction; its Initialize begins the connection's own transaction.</summary>
        public bool EnlistPromotableSinglePhase(IPromotableSinglePhaseNotification promotableSinglePhaseNotification)
        {
            promotableSinglePhaseNotification.Initialize();
            Coordinator.Enlistments.Add(new SinglePhaseEnlistment(promotableSinglePhaseNotification));
            return true;
        }

        public Transaction Clone()
        {
            return new Transaction(Coordinator);
        }

        /// <summary>A clone's end is not the transaction's: the scope that made it commits or rolls back.</summary>
        public void Dispose()
        {
        }

        public override bool Equals(object obj)
        {
            Transaction other = obj as Transaction;
            return !ReferenceEquals(other, null) && other.Coordinator == Coordinator;
        }

        public override int GetHashCode()
        {
            return Coordinator.GetHashCode();
        }

        public static bool operator ==(Transaction x, Transaction y)
        {
            return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y);
        }

        public static bool operator !=(Transaction x, Transaction y)
        {
            return !(x == y);
        }
    }

    public sealed class TransactionScope : IDisposable
    {
        private readonly Transaction _previous, _transaction;
        private readonly bool _ownsTransaction;
        private bool _complete, _disposed;

        public TransactionScope(TransactionScopeOption scopeOption) : this(scopeOption, new TransactionOptions())
        {
        }

        public TransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions)
        {
            _previous = Transaction.Current;
            if (scopeOption == TransactionScopeOption.Required && _previous != null)
            {
                _transaction = _previous;
            }
            else if (scopeOption != TransactionScopeOption.Suppress)
            {
                _transaction = new Transaction(new Coordinator(transactionOptions.IsolationLevel));
                _ownsTransaction = true;
            }
            Transaction.Current = _transaction;
        }

        public void Complete()
        {
            _complete = true;
        }

        /// <summary>Ends the scope's own transaction: committed after Complete, else rolled back. A joined scope left without Complete aborts the transaction it joined.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Transaction.Current = _previous;
            if (_transaction == null)
            {
                return;
            }
            if (_ownsTransaction)
            {
                _transaction.Coordinator.End(_transaction, _complete);
            }
            else if (!_complete)
            {
                _transaction.Coordinator.AbortRequested = true;
            }
        }
    }
}
