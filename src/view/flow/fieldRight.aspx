<%@ Page Language="C#" Inherits="view.flow.fieldRight" %>
<html><body><div id="oFieldListOfResponsor" runat="server"></div><div id="oFieldListOfParticipants" runat="server"></div></body></html>
