/*
 * A DbConnection whose state is only a flag that Open and Close set, with nothing actually opened;
 * each command it creates is bound back to this connection, and the DesignerController given at
 * construction is reachable through Controller. Database, DataSource and ServerVersion are always
 * empty, and switching databases or starting a transaction throws NotSupportedException.
 */
using System;
using System.Data;
using System.Data.Common;

namespace VelsaLia.Designer {
    /// <summary>
    /// The connection of a designer data controller: its commands are XPath commands over the
    /// project's designer documents, which XmlBuilder opens and keeps.
    /// </summary>
    public class XPathConnection : DbConnection {
        private DesignerController _controller;
        /// <summary>
        /// Starts Closed; State reports whichever of Open or Close ran last, with no check against
        /// the controller.
        /// </summary>
        private ConnectionState _state = ConnectionState.Closed;

        public XPathConnection(DesignerController controller) {
            _controller = controller;
        }

        internal DesignerController Controller {
            get { return _controller; }
        }

        public override string ConnectionString { get; set; }

        public override string Database {
            get { return string.Empty; }
        }

        public override string DataSource {
            get { return string.Empty; }
        }

        public override string ServerVersion {
            get { return string.Empty; }
        }

        public override ConnectionState State {
            get { return _state; }
        }

        public override void Open() {
            _state = ConnectionState.Open;
        }

        public override void Close() {
            _state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName) {
            throw new NotSupportedException("XPath connections have no databases.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) {
            throw new NotSupportedException("XPath commands are logged one by one and take no transactions.");
        }

        /// <summary>
        /// Each call returns a new XPathCommand holding this connection; DbConnection.CreateCommand
        /// goes through this override.
        /// </summary>
        protected override DbCommand CreateDbCommand() {
            return new XPathCommand(this);
        }
    }
}
