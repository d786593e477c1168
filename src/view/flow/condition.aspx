<%@ Page Language="C#" Inherits="view.flow.condition" %>
<html><body><form runat="server"><select id="oConditionF1" runat="server"></select><select id="oConditionF2" runat="server"></select><select id="oConditionF3" runat="server"></select></form></body></html>
