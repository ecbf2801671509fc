<%@ Page Language="C#" %>
<%@ Import Namespace="System.Xml.XPath" %>
<%-- The Test Bench's home page: the project's page header, the title of the Home page in
     Application.xml and the data controller and view that the preview names in its query. --%>
<script runat="server">
    string Read(string file, string xpath)
    {
        return (string)new XPathDocument(Server.MapPath("~/" + file)).CreateNavigator().Evaluate("string(" + xpath + ")");
    }
</script>
<!DOCTYPE html>
<html>
<head><title><%: Read("DataAquarium.Project.xml", "//*[local-name()='features']/@pageHeader") %></title></head>
<body>
<h1><%: Read("Application.xml", "//*[local-name()='page'][@name='Home']/@title") %></h1>
<p>Data controller <b><%: Request.QueryString["_controller"] %></b>, view <b><%: Request.QueryString["_view"] %></b></p>
</body>
</html>
