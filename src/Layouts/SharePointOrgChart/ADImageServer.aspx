<%@ Page Language="C#" AutoEventWireup="true" Inherits="SharePointOrgChart.Layouts.SharePointOrgChart.ADImageServer, SharePointOrgChart" %>
