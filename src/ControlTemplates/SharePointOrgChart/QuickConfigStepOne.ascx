<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigStepOne, SharePointOrgChart" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigHeader" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigHeader.ascx" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigFooter" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigFooter.ascx" %>
<spoc:QuickConfigHeader ID="QuickConfigHeader1" runat="server" StepNumber="1" StepTitle="Welcome to SharePoint Org Chart" />
<p>Title of the chart: <asp:TextBox ID="txtTitle" runat="server" /></p>
<p>Where are the people of the chart? <asp:DropDownList ID="drpDataSource" runat="server" /></p>
<spoc:QuickConfigFooter ID="QuickConfigFooter1" runat="server" NextEnabled="true" />
