<%@ Page Language="C#" Inherits="view.view.fieldFile" %>
<html><body><script>
// Offers n files to choose (one when n is not given).
function display(n) { var f = document.forms[0]; for (var i = f.querySelectorAll('input[type=file]').length; i < (n || 1); i++) { var e = document.createElement('input'); e.type = 'file'; e.name = 'file' + i; f.insertBefore(e, document.getElementById('fileType')); } }
</script><form runat="server" enctype="multipart/form-data"><input type="file" name="file" multiple /><input type="hidden" id="fileType" runat="server" /><input type="submit" /><div id="inform" runat="server"></div></form></body></html>
