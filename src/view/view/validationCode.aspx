<%@ Page Language="C#" Inherits="view.view.validationCode" %>
