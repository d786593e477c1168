<%@ Page Language="C#" Inherits="view.view.formToSelectResponsor" %>
