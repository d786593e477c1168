<%@ WebHandler Language="C#" Class="view.view.imX" %>
