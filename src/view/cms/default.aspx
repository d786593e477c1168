<%@ Page Language="C#" Inherits="view.cms._default" %>
