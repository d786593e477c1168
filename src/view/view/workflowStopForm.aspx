<%@ Page Language="C#" Inherits="view.view.workflowStopForm" %>
