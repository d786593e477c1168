<%@ WebHandler Language="C#" Class="view.addon.oapi" %>
