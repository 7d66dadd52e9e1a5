// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices.Document): a drawing's
// database and the command line. SendStringToExecute only queues the text in PendingCommands;
// the host program (or a test) dequeues it and runs the command, as AutoCAD does when it is ready.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        readonly Queue<string> _pendingCommands = new Queue<string>();

        /// <summary>Host-facing: AutoCAD creates documents itself; here the host or a test does.</summary>
        public Document(Database database)
        {
            Database = database;
        }

        public Database Database { get; private set; }

        /// <summary>Queues the text for the host to run as typed at the command line (a trailing
        /// newline or space ends the command name). The flags are accepted and not used.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            _pendingCommands.Enqueue(command);
        }

        /// <summary>Host-facing: the texts sent with SendStringToExecute and not yet run, oldest
        /// first, exactly as sent.</summary>
        public Queue<string> PendingCommands
        {
            get { return _pendingCommands; }
        }
    }
}
