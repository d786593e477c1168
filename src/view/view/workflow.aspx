<%@ Page Language="C#" Inherits="view.view.workflow" %>
