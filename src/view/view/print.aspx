<%@ Page Language="C#" Inherits="view.view.print" %>
