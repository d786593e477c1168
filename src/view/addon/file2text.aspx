<%@ Page Language="C#" Inherits="view.addon.file2text" %>
