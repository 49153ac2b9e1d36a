<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigDone, SharePointOrgChart" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint, Version=15.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c" %>
<SharePoint:CssRegistration ID="CssLink1" runat="server" Name="/_layouts/SharePointOrgChart/QuickConfig.css" />
<p>The Org Chart is configured. Further settings are in the web part's tool pane.</p>
<asp:Button ID="Button1" runat="server" Text="Show the Org Chart" />
