<%@ Page Language="C#" Inherits="view.flow.responsor" %>
<html><body><div id="oUserList" runat="server"></div></body></html>
