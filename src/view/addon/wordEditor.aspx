<%@ Page Language="C#" Inherits="view.addon.wordEditor" %>
