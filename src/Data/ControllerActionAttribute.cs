using System;

namespace VelsaLia.Data {
    /// <summary>
    /// Marks a business rules method that runs when the named controller executes the command
    /// (and argument, when one is given). Parameters are bound by name: "controller", "viewId"
    /// and the field values of the action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ControllerActionAttribute : Attribute {
        private string _controller;
        private string _commandName;
        private string _argument;

        public ControllerActionAttribute(string controller, string commandName, string argument) {
            _controller = controller;
            _commandName = commandName;
            _argument = argument;
        }

        public string Controller {
            get { return _controller; }
        }

        public string CommandName {
            get { return _commandName; }
        }

        public string Argument {
            get { return _argument; }
        }
    }
}
