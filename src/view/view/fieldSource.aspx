<%@ Page Language="C#" Inherits="view.view.fieldSource" %>
