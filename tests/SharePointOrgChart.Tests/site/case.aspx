<%@ Page Language="C#" Inherits="SharePointOrgChart.Tests.HostPage" EnableEventValidation="false" %>
<html><body><form id="form1" runat="server"><asp:ScriptManager ID="ScriptManager1" runat="server" /><asp:PlaceHolder ID="Parts" runat="server" /></form></body></html>
