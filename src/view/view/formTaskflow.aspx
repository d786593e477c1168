<%@ Page Language="C#" Inherits="view.view.formTaskflow" %>
