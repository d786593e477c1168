<%@ Page Language="C#" Inherits="view.view.fieldFile" %>
<html><body><form runat="server" enctype="multipart/form-data"><input type="file" name="file" multiple /><input type="hidden" id="fileType" runat="server" /><input type="submit" /><div id="inform" runat="server"></div></form></body></html>
