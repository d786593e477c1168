<%@ Page Language="C#" Inherits="view.view.command" %>
