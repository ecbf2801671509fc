using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.XPath;
using VelsaLia.Generator;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    public class CodeGeneratorTests
    {
        static CodeGeneratorTests()
        {
            LibraryManager.MyDocuments = Environment.GetEnvironmentVariable("HOME");
        }

        /// <summary>
        /// A fresh project whose project file holds the given language element.
        /// </summary>
        private static ProjectBuilder Project(string language)
        {
            ProjectBuilder builder = new ProjectBuilder("Web Site Factory", "CodeDom");
            if (Directory.Exists(ProjectBuilder.ProjectPath))
                Directory.Delete(ProjectBuilder.ProjectPath, true);
            Directory.CreateDirectory(ProjectBuilder.ProjectPath);
            File.WriteAllText(builder.ProjectFileName(), "<project xmlns=\"urn:schemas-velsalia-com:data-aquarium-project\">" + language + "</project>");
            return builder;
        }

        private static string Sample
        {
            get
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(path, "CodeDom", "Orders.codedom.xml")))
                    path = Path.GetDirectoryName(path);
                return File.ReadAllText(Path.Combine(path, "CodeDom", "Orders.codedom.xml"));
            }
        }

        private static string Members(ProjectBuilder builder, string members)
        {
            string xml = "<typeDeclaration name='T' xmlns='http://www.velsalia.com/2008/codedom-compiler'><members>" + members + "</members></typeDeclaration>";
            return CodeGenerator.Generate(builder, new XPathDocument(new StringReader(xml)));
        }

        private static string Method(string statements)
        {
            return "<memberMethod name='M'><statements>" + statements + "</statements></memberMethod>";
        }

        private static string Var(string name)
        {
            return "<variableReferenceExpression name='" + name + "'/>";
        }

        [Fact]
        public void CSharpProjectGetsSourceThatCompiles()
        {
            ProjectBuilder builder = Project("<language bracingStyle=\"C\">CSharp</language>");
            string output = CodeGenerator.Generate(builder, Path.Combine(ProjectBuilder.ProjectPath, "Orders.codedom.xml"), Sample);
            Assert.Equal(Path.Combine(ProjectBuilder.ProjectPath, "Orders.cs"), output);
            string code = File.ReadAllText(output);
            Assert.StartsWith("using System;\r\nusing System.Collections.Generic;\r\nusing System.IO;\r\n\r\nnamespace OrderDesk.Data\r\n{\r\n", code);
            Assert.Contains("foreach (var v in values)\r\n", code);
            Assert.Contains("for (var i = 0; (i < 3); i++)\r\n                total++;\r\n", code);
            Assert.Contains("while (total > 100)\r\n", code);
            Assert.Contains("lock (this._syncRoot)\r\n", code);
            Assert.Contains("using (var reader = new System.IO.StreamReader(path))\r\n", code);
            Assert.Contains("var order = new Order()\r\n            {\r\n                Code = ((string)(value)),\r\n                Total = 5\r\n            };\r\n", code);
            Assert.Contains("if (order.Total != 5)\r\n", code);
            Assert.DoesNotContain("__", code);
            ProcessStartInfo mcs = new ProcessStartInfo("mcs", "-t:library -out:\"" + output + ".dll\" \"" + output + "\"");
            mcs.UseShellExecute = false;
            mcs.RedirectStandardOutput = true;
            using (Process process = Process.Start(mcs))
            {
                string messages = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, messages);
            }
        }

        [Fact]
        public void VisualBasicPageGetsVisualBasicSource()
        {
            ProjectBuilder builder = Project("<language autoEventWireup=\"false\" memberFieldPrefix=\"m\">VisualBasic</language>");
            string output = CodeGenerator.Generate(builder, Path.Combine(ProjectBuilder.ProjectPath, "Orders.aspx.codedom.xml"), Sample);
            Assert.Equal(Path.Combine(ProjectBuilder.ProjectPath, "Orders.aspx.vb"), output);
            string code = File.ReadAllText(output);
            Assert.StartsWith("Imports System\r\n", code);
            Assert.Contains("Private mCount As Integer = 0\r\n", code);
            Assert.Contains("'--- add the values ---\r\n", code);
            Assert.Contains("For Each v in values\r\n                total = (total + v)\r\n            Next\r\n", code);
            Assert.Contains("SyncLock Me.mSyncRoot\r\n", code);
            Assert.Contains("End SyncLock\r\n", code);
            Assert.Contains("If Not String.IsNullOrEmpty(path) Then\r\n                Using reader = New System.IO.StreamReader(path)\r\n", code);
            Assert.Contains("End Using\r\n", code);
            Assert.Contains("Protected Sub Page_Load(ByVal sender As Object, ByVal e As System.EventArgs) Handles Me.Load\r\n", code);
            Assert.DoesNotContain("__", code);
        }

        [Fact]
        public void StreamIsRewrittenInPlace()
        {
            ProjectBuilder builder = Project("<language bracingStyle=\"C\">CSharp</language>");
            using (MemoryStream stream = new MemoryStream())
            {
                string output = CodeGenerator.Generate(builder, Path.Combine(ProjectBuilder.ProjectPath, "Default.aspx.codedom.xml"), Sample, stream);
                Assert.Equal(Path.Combine(ProjectBuilder.ProjectPath, "Default.aspx.cs"), output);
                Assert.False(File.Exists(output));
                string code = Encoding.UTF8.GetString(stream.ToArray());
                Assert.StartsWith("using System;", code);
                Assert.Contains("foreach (var v in values)", code);
                Assert.DoesNotContain("__", code);
            }
        }

        [Fact]
        public void DocumentGivesTheTextOfAnExpressionOrOfMembers()
        {
            ProjectBuilder builder = Project("<language bracingStyle=\"C\">CSharp</language>");
            string expression = "<inlineExpression xmlns='http://www.velsalia.com/2008/codedom-compiler'><binaryOperatorExpression operator='Add'>" + Var("total") + "<primitiveExpression value='1'/></binaryOperatorExpression></inlineExpression>";
            Assert.Equal("(total + 1)", CodeGenerator.Generate(builder, new XPathDocument(new StringReader(expression))));
            string members = Members(builder, "<memberField name='Count' type='System.Int32'/>" + Method("<whileStatement><test>" + Var("go") + "</test><statements><breakStatement/></statements></whileStatement>"));
            Assert.Contains("private int _count;\r\n", members);
            Assert.Contains("while (go)\r\n        break;\r\n", members);
        }

        [Fact]
        public void WhileWithoutATestGivesTheErrorComment()
        {
            string code = Members(Project("<language bracingStyle=\"C\">CSharp</language>"), Method("<whileStatement><statements><breakStatement/></statements></whileStatement>"));
            Assert.Contains("Expression 'test' is missing in 'while' statement.", code);
        }

        [Fact]
        public void HostedVisualBasicCompileUnitFromADocument()
        {
            ProjectBuilder builder = Project("<language>VisualBasic</language>");
            builder.WriteVariable("$Hosted", "true");
            string unit = "<compileUnit namespace='OrderDesk.Data' xmlns='http://www.velsalia.com/2008/codedom-compiler'/>";
            Assert.Contains("Namespace OrderDesk.Data", CodeGenerator.Generate(builder, new XPathDocument(new StringReader(unit))));
        }

        [Fact]
        public void IncrementCollapsesOnlyOnItsOwnVariable()
        {
            ProjectBuilder builder = Project("<language bracingStyle=\"C\">CSharp</language>");
            string add = "<binaryOperatorExpression operator='Add'>{0}<primitiveExpression value='1'/></binaryOperatorExpression>";
            string code = Members(builder, Method(
                "<assignStatement>" + Var("i") + string.Format(add, Var("i")) + "</assignStatement>" +
                "<assignStatement>" + Var("i") + string.Format(add, Var("j")) + "</assignStatement>" +
                "<decrementStatement>" + Var("k") + "</decrementStatement>"));
            Assert.Contains("    i++;\r\n    i = (j + 1);\r\n    k--;\r\n", code);
        }

        [Fact]
        public void NegationTakesTheFormOfItsOperand()
        {
            string statements = Method(
                "<methodReturnStatement><unaryOperatorExpression operator='Not'>" + Var("done") + "</unaryOperatorExpression></methodReturnStatement>" +
                "<methodReturnStatement><unaryOperatorExpression operator='Not'><binaryOperatorExpression operator='ValueEquality'>" + Var("a") + Var("b") + "</binaryOperatorExpression></unaryOperatorExpression></methodReturnStatement>" +
                "<methodReturnStatement><unaryOperatorExpression operator='IsNotNullOrEmpty'>" + Var("s") + "</unaryOperatorExpression></methodReturnStatement>");
            string code = Members(Project("<language bracingStyle=\"C\">CSharp</language>"), statements);
            Assert.Contains("return !done;\r\n    return a != b;\r\n    return !string.IsNullOrEmpty(s);\r\n", code);
            code = Members(Project("<language>VisualBasic</language>"), statements);
            Assert.Contains("Return Not done\r\n    Return Not ((a = b))\r\n    Return Not String.IsNullOrEmpty(s)\r\n", code);
        }

        [Fact]
        public void ObjectInitializerTakesOnlyTheNewObjectsProperties()
        {
            ProjectBuilder builder = Project("<language bracingStyle=\"C\">CSharp</language>");
            string code = Members(builder, Method(
                "<variableDeclarationStatement name='a' type='Order'><init><objectCreateExpression type='Order'/></init></variableDeclarationStatement>" +
                "<assignStatement><propertyReferenceExpression name='Code'>" + Var("a") + "</propertyReferenceExpression><primitiveExpression value='x' convertTo='String'/></assignStatement>" +
                "<assignStatement><propertyReferenceExpression name='Code'>" + Var("b") + "</propertyReferenceExpression><primitiveExpression value='y' convertTo='String'/></assignStatement>" +
                "<assignStatement><propertyReferenceExpression name='Total'>" + Var("a") + "</propertyReferenceExpression><primitiveExpression value='1'/></assignStatement>" +
                "<variableDeclarationStatement name='c' type='Order'><init><objectCreateExpression type='Order'/></init></variableDeclarationStatement>" +
                "<assignStatement><propertyReferenceExpression name='Code'>" + Var("b") + "</propertyReferenceExpression>" + Var("c") + "</assignStatement>"));
            Assert.Contains("    var a = new Order()\r\n    {\r\n        Code = \"x\",\r\n        Total = 1\r\n    };\r\n    b.Code = \"y\";\r\n", code);
            Assert.Contains("    var c = new Order();\r\n    b.Code = c;\r\n", code);
        }

        [Fact]
        public void VisualBasicHandlesOnlyWithoutAutoEventWireup()
        {
            string handler = "<memberMethod name='Save_Click'><parameters><parameter name='Sender' type='System.Object'/><parameter name='E' type='System.EventArgs'/></parameters></memberMethod>";
            string code = Members(Project("<language autoEventWireup=\"false\">VisualBasic</language>"), handler);
            Assert.Contains("Private Sub Save_Click(ByVal sender As Object, ByVal e As System.EventArgs) Handles Save.Click\r\n", code);
            code = Members(Project("<language>VisualBasic</language>"), handler);
            Assert.DoesNotContain("Handles", code);
        }

        [Fact]
        public void MemberFieldPrefixSetsTheCaseOfPrivateFields()
        {
            string fields = "<memberField name='_Count' type='System.Int32'/><memberField name='Total' type='System.Int32'><attributes public='true'/></memberField>";
            string code = Members(Project("<language bracingStyle=\"C\">CSharp</language>"), fields);
            Assert.Contains("private int _count;", code);
            Assert.Contains("public int Total;", code);
            code = Members(Project("<language memberFieldPrefix=\"m\">CSharp</language>"), fields);
            Assert.Contains("private int mCount;", code);
        }
    }
}
