<%@ Page Language="C#" Inherits="view.view.formTaskflowCondition" %>
