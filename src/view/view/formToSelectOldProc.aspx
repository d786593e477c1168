<%@ Page Language="C#" Inherits="view.view.formToSelectOldProc" %>
