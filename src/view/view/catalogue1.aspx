<%@ Page Language="C#" Inherits="view.view.catalogue1" %>
