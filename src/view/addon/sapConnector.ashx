<%@ WebHandler Language="C#" Class="view.addon.sapConnector" %>
