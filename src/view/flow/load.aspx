<%@ Page Language="C#" Inherits="view.flow.load" %>
