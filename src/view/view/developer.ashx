<%@ WebHandler Language="C#" Class="view.view.developer" %>
