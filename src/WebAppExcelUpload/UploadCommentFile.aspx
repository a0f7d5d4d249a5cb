<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UploadCommentFile.aspx.cs" Inherits="WebAppExcelUpload.UploadCommentFile" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Upload Comment File</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>
            <asp:FileUpload ID="xclFileUpload" runat="server" />
            <asp:Button ID="btnsubmit" runat="server" Text="Submit" OnClick="btnsubmit_Click" />
        </div>
    </form>
</body>
</html>
