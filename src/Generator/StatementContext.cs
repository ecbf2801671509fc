/*
 * Pairs a name with a CodeDom statement collection so generated statements can be grouped under
 * that name.
 */
using System.CodeDom;

namespace VelsaLia.Generator {
    public class StatementContext {
        public string Name;
        public CodeStatementCollection Statements;

        public StatementContext(string name, CodeStatementCollection statements) {
            this.Name = name;
            this.Statements = statements;
        }
    }
}
