<%@ Page Language="C#" Inherits="SharePointOrgChart.Example.DefaultPage, OrgChartExample" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>SharePoint Org Chart</title>
  <style>
    body { font-family: sans-serif; margin: 2em; }
    .part { border: 1px solid #ccc; margin-bottom: 1em; padding: 0 1em 1em; max-width: 60em; }
    .part h2 { font-size: 1.1em; background: #eee; margin: 0 -1em 1em; padding: 0.4em 1em; }
    .error { color: #a00; }
  </style>
</head>
<body>
  <form id="form1" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <h1>SharePoint Org Chart</h1>
    <asp:PlaceHolder ID="Main" runat="server" />
  </form>
</body>
</html>
