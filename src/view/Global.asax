<%@ Application Language="C#" Inherits="view.Global" %>
