<%@ Page Language="C#" Inherits="view.view.formNotify" %>
