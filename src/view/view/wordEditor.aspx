<%@ Page Language="C#" Inherits="view.view.wordEditor" %>
