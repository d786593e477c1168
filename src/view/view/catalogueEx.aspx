<%@ Page Language="C#" Inherits="view.view.catalogueEx" %>
