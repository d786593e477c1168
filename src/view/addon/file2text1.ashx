<%@ WebHandler Language="C#" Class="view.addon.file2text1" %>
