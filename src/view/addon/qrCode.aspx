<%@ Page Language="C#" Inherits="view.addon.qrCode" %>
