<%@ Page Language="C#" Inherits="view.flow.eventHandle1" %>
