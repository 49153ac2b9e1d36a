<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigStepThree, SharePointOrgChart" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigHeader" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigHeader.ascx" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigFooter" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigFooter.ascx" %>
<spoc:QuickConfigHeader ID="QuickConfigHeader1" runat="server" StepNumber="3" StepTitle="Choose the columns to show" />
<asp:Panel ID="pnlListColumns" runat="server">
    <asp:Label ID="lblError" runat="server" CssClass="SPOCWizardWarning" />
    <p>Picture column: <asp:DropDownList ID="drpPicture" runat="server" /></p>
    <p>Columns to show:</p>
    <asp:CheckBoxList ID="chkFields" runat="server" RepeatColumns="3" />
</asp:Panel>
<asp:Panel ID="pnlTypedColumns" runat="server">
    <p>Picture column: <asp:TextBox ID="txtPicture" runat="server" /></p>
    <p>Columns to show (comma separated): <asp:TextBox ID="txtFields" runat="server" Columns="60" /></p>
</asp:Panel>
<p><asp:CheckBox ID="chkShowItemLink" runat="server" Text="Show a link to each list item" /></p>
<spoc:QuickConfigFooter ID="QuickConfigFooter1" runat="server" />
