<%@ Page Language="C#" Inherits="view.view.workflowForm1" %>
