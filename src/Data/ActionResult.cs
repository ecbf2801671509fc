using System.Collections.Generic;

namespace VelsaLia.Data {
    /// <summary>
    /// The outcome of an action: its errors, a message for the user and a script for the client.
    /// </summary>
    public class ActionResult {
        private List<string> _errors = new List<string>();

        public List<string> Errors {
            get { return _errors; }
        }

        public string Message { get; private set; }

        public string ClientScript { get; set; }

        public void ShowMessage(string message) {
            Message = message;
        }
    }
}
