<%@ Page Language="C#" Inherits="view.cms.category" %>
