<%@ Page Language="C#" Inherits="view.view.workflowTask" %>
