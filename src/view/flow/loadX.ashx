<%@ WebHandler Language="C#" Class="view.flow.loadX" %>
