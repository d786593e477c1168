<%@ Page Language="C#" Inherits="view.view.ckeUpload" %>
