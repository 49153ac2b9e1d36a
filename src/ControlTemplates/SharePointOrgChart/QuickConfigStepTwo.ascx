<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.ControlTemplates.SharePointOrgChart.QuickConfigStepTwo, SharePointOrgChart" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigHeader" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigHeader.ascx" %>
<%@ Register TagPrefix="spoc" TagName="QuickConfigFooter" Src="~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigFooter.ascx" %>
<spoc:QuickConfigHeader ID="QuickConfigHeader1" runat="server" StepNumber="2" StepTitle="Configure the data source" />
<asp:Panel ID="pnlExistingList" runat="server">
    <p>List: <asp:DropDownList ID="drpLists" runat="server" AutoPostBack="true" /></p>
    <p>View: <asp:DropDownList ID="drpView" runat="server" /></p>
    <p>Primary key column: <asp:DropDownList ID="drpPrimaryKey" runat="server" /></p>
    <p>Manager column: <asp:DropDownList ID="drpManager" runat="server" /></p>
    <p>Or type the list name or URL: <asp:TextBox ID="txtListName" runat="server" />,
       the primary key: <asp:TextBox ID="txtPrimaryKey" runat="server" />
       and the manager column: <asp:TextBox ID="txtManager" runat="server" /></p>
</asp:Panel>
<asp:Panel ID="pnlDatabase" runat="server">
    <p>SQL Server connection string: <asp:TextBox ID="txtConnnection" runat="server" Columns="60" /></p>
    <p>SQL query: <asp:TextBox ID="txtQuery" runat="server" TextMode="MultiLine" Columns="60" Rows="3" /></p>
    <p>Primary key column: <asp:TextBox ID="txtDBPK" runat="server" />
       Manager column: <asp:TextBox ID="txtDBManager" runat="server" /></p>
</asp:Panel>
<spoc:QuickConfigFooter ID="QuickConfigFooter1" runat="server" />
