<%@ Page Language="C#" Inherits="view.view.fieldScalar" %>
