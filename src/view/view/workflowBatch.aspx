<%@ Page Language="C#" Inherits="view.view.workflowBatch" %>
