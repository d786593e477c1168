<%@ WebHandler Language="C#" Class="view.flow.saveX" %>
