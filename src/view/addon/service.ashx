<%@ WebHandler Language="C#" Class="view.addon.service" %>
