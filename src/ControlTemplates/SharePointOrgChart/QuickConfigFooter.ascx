<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigFooter, SharePointOrgChart" %>
<div class="SPOCWizardFooter">
    <asp:Button ID="btnPrevStep" runat="server" Text="&lt; Previous" OnClick="btnPrevStep_Click" />
    <asp:Button ID="btnNext" runat="server" Text="Next &gt;" OnClick="btnNext_Click" />
    <asp:Button ID="btnDone" runat="server" Text="Done" OnClick="btnDone_Click" />
</div>
