<%@ Control Language="C#" Inherits="System.Web.Mvc.ViewUserControl`1[[Jalrelix.EPiServer.Cms.UI.Models.SiteStatusModel, Jalrelix.EPiServer.Cms]]" %>
<%-- Index counts of one site, or of all sites when no site is named: pages, pages per page type and per language. --%>
<h2><%: Model.SiteName ?? "All sites" %></h2>
<% if (Model.SiteId != null) { %><p>Site id <%: Model.SiteId %>, start page <%: Model.SiteStartpageId %></p><% } %>
<p>Indexed pages: <%: Model.PageCount %></p>
<h3>Pages per page type</h3>
<table>
<% foreach (var count in Model.PagesPageTypeCounts) { %>
    <tr><td><%: count.Item1 %></td><td><%: count.Item2 %></td></tr>
<% } %>
</table>
<h3>Pages per language</h3>
<table>
<% foreach (var count in Model.PagesLanguageBranchCounts) { %>
    <tr><td><%: count.Item1 %></td><td><%: count.Item2 %></td></tr>
<% } %>
</table>
