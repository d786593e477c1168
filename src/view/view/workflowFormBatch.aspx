<%@ Page Language="C#" Inherits="view.view.workflowFormBatch" %>
