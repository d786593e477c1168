<%@ Page Language="C#" Inherits="view.flow.save" %>
