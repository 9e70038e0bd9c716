<%@ Control Language="C#" Inherits="System.Web.Mvc.ViewUserControl`1[[Jalrelix.EPiServer.UI.Models.ErrorModel, Jalrelix.EPiServer]]" %>
<%-- Stand-in framework view: an index overview part that failed, with the reason. --%>
<div class="error">
    <h2><%: Model.Heading %></h2>
    <%= Model.MessageHtml %>
    <p><%: Model.Exception.Message %></p>
</div>
