<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigHeader, SharePointOrgChart" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint, Version=15.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c" %>
<SharePoint:CssRegistration ID="CssLink1" runat="server" Name="/_layouts/SharePointOrgChart/QuickConfig.css" />
<div class="SPOCWizardHeader">
    <asp:Image ID="Image1" runat="server" AlternateText="SharePoint Org Chart" />
    <h3><%= StepTitle %></h3>
    <asp:Label ID="lblWizWarning" runat="server" CssClass="SPOCWizardWarning" Text="The web page is in edit mode: save or stop editing the page to see the configuration take effect." />
    <table><tr>
        <td><asp:Image ID="Step1Image" runat="server" AlternateText="1" /> <asp:Label ID="Step1Text" runat="server" Text="Start" /></td>
        <td><asp:Image ID="Step2Image" runat="server" AlternateText="2" /> <asp:Label ID="Step2Text" runat="server" Text="Data Source" /></td>
        <td><asp:Image ID="Step3Image" runat="server" AlternateText="3" /> <asp:Label ID="Step3Text" runat="server" Text="Columns" /></td>
        <td><asp:Image ID="Step4Image" runat="server" AlternateText="4" /> <asp:Label ID="Step4Text" runat="server" Text="Format" /></td>
        <td><asp:Image ID="Step5Image" runat="server" AlternateText="5" /> <asp:Label ID="Step5Text" runat="server" Text="Done" /></td>
    </tr></table>
</div>
