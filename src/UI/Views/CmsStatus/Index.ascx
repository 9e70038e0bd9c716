<%@ Control Language="C#" Inherits="System.Web.Mvc.ViewUserControl`1[[Jalrelix.EPiServer.Cms.UI.Models.CmsStatusModel, Jalrelix.EPiServer.Cms]]" %>
<%@ Import Namespace="System.Web.Mvc.Html" %>
<%-- CMS status overview: the configured sites, each linking to its details, then the counts over all sites. --%>
<h2>Sites</h2>
<ul>
<% foreach (var site in Model.Sites) { %>
    <li><a href="SiteDetails?siteId=<%: site.SiteId %>"><%: site.Name %></a> (site id <%: site.SiteId %>, start page <%: site.StartpageId %>)<%: site.IsCurrentSite ? " - current site" : "" %></li>
<% } %>
</ul>
<% Html.RenderPartial("~/Jalrelix/Jalrelix.EPiServer.Cms.dll/Jalrelix.EPiServer.Cms.UI.Views.CmsStatus.SiteDetails.ascx", Model.Counts); %>
