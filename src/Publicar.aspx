<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Publicar.aspx.cs" Inherits="ServiceALVIRIO.publicar" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Publicar</title>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:FileUpload ID="archivoXML" runat="server" />
        <asp:Button ID="btnAceptar3" runat="server" Text="Aceptar" OnClick="btnAceptar3_Click" />
        <asp:Label ID="lblResultado" runat="server" />
    </form>
</body>
</html>
