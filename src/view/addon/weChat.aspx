<%@ Page Language="C#" Inherits="view.addon.weChat" %>
