<%@ Page Language="C#" Inherits="view._default" %>
