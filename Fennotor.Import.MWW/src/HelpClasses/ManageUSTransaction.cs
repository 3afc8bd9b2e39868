/*
 * Lets callers begin, commit and roll back the connection's database transaction while acting only
 * on one this object started. beginTransaction sets the flag when no transaction is active and
 * then begins one; commit and rollback are skipped unless the flag is set.
 */
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.MWW.HelpClasses
{
    public class ManageUSTransaction
    {
        private bool UseTransaction; //For å vite om Transaksjonen skal brukes eller ikke
        private IUniClientConnection Connection;

        public ManageUSTransaction(IUniClientConnection conn)
        {
            Connection = conn;
        }

        public void beginTransaction()
        {
            if (!Connection.US.db.transActive)
            {
                UseTransaction = true;
            }

            if (UseTransaction)
            {
                Connection.US.db.beginTrans();
            }
        }

        public void commitTransaction()
        {
            if (UseTransaction)
            {
                Connection.US.db.commitTrans();
            }
        }

        public void rollbackTransaction()
        {
            // Rollback also needs the transaction to still be active.
            if (UseTransaction && Connection.US.db.transActive)
            {
                Connection.US.db.rollBack();
            }
        }
    }
}
