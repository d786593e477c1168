<%@ Page Language="C#" Inherits="view.view.finder" %>
