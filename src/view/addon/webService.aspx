<%@ Page Language="C#" Inherits="view.addon.webService" %>
