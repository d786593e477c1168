<%@ Page Language="C#" Inherits="view.flow.flowRight" %>
