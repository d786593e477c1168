<%@ Page Language="C#" Inherits="view.view._default" %>
