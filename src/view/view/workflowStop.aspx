<%@ Page Language="C#" Inherits="view.view.workflowStop" %>
