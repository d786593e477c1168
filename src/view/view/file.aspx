<%@ Page Language="C#" Inherits="view.view.file" %>
