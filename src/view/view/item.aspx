<%@ Page Language="C#" Inherits="view.view.item" %>
