<%@ Page Language="C#" Inherits="view.flow.participants" %>
<html><body><div id="oUserList" runat="server"></div></body></html>
