<%@ WebHandler Language="C#" Class="view.addon.restful" %>
