<%@ WebHandler Language="C#" Class="view.view.fieldFileX" %>
