<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigStepFour, SharePointOrgChart" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigHeader" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigHeader.ascx" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigFooter" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigFooter.ascx" %>
<spoc:QuickConfigHeader ID="QuickConfigHeader1" runat="server" StepNumber="4" StepTitle="Format the chart" />
<table>
    <tr><td>Show navigation arrows</td><td><asp:CheckBox ID="chkNavigation" runat="server" /></td></tr>
    <tr><td>Use smart draw</td><td><asp:CheckBox ID="chkSmartDraw" runat="server" /></td></tr>
    <tr><td>Levels shown</td><td><asp:TextBox ID="txtDepth" runat="server" Columns="3" /></td></tr>
    <tr><td>Template style</td><td><asp:DropDownList ID="drpTemplateStyle" runat="server" /></td></tr>
    <tr><td>Background type</td><td><asp:DropDownList ID="drpBackgroundType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="drpBackgroundType_SelectedIndexChanged" /></td></tr>
    <tr><td>Colour</td><td><asp:DropDownList ID="drpColour" runat="server" /></td></tr>
    <tr><td>Style</td><td><asp:DropDownList ID="drpBgStyle" runat="server" /></td></tr>
    <tr><td>Size</td><td><asp:DropDownList ID="drpSize" runat="server" />
        <asp:Panel ID="pnlCSSSize" runat="server">Height <asp:TextBox ID="txtHeight" runat="server" Columns="4" /> Width <asp:TextBox ID="txtWidth" runat="server" Columns="4" /></asp:Panel></td></tr>
</table>
<asp:Button ID="btnPreview" runat="server" Text="Preview" OnClick="btnPreview_Click" />
<asp:PlaceHolder ID="OrgChartHolder" runat="server" />
<spoc:QuickConfigFooter ID="QuickConfigFooter1" runat="server" />
