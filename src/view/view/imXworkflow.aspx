<%@ Page Language="C#" Inherits="view.view.imXworkflow" %>
