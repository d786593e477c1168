<%@ Page Language="C#" Inherits="view.view.imHistory" %>
