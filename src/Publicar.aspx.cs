/*
 * Reads an uploaded XML parameter file and checks that each /webService/datos node carries
 * usuario, password, acuerdo, item, carpeta and nombreArchivo values. It then posts the named
 * local file, with four of those values as form fields, as a multipart/form-data request to the
 * URL in the urlIntercambio app setting. The click handler parses the XML and gathers every
 * problem into one message; it calls the upload routine only when that message stays empty. The
 * upload routine builds the request body by hand, reads the XML reply and shows the service's
 * error text, its success text or a generic message in lblResultado.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Collections.Specialized;
using System.Net.Security;

namespace ServiceALVIRIO
{


    public partial class publicar : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Returns true only when SslPolicyErrors is None, so a name mismatch or an untrusted chain
        /// makes the request fail.
        /// </summary>
        private bool ValidarCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void grabarArchivo() {
            /*
             * Sube el archivo a la ruta del sitio web
             */
         if (archivoXML.HasFile)
         {
             // The target is the application's root folder; SaveAs overwrites an existing file of
             // the same name.
             string sFile = Path.Combine(Server.MapPath("~"), archivoXML.FileName);
             archivoXML.SaveAs(sFile);
         }
        }
        

        //funcion para abrir el archivo XML, obtener los datos y pasarselo al webservice
        protected void btnAceptar3_Click(object sender, EventArgs e)
        {
            // Stays null when no file was posted; the handler then skips everything and sets no
            // result text.
            Stream sArchivo = null;
            if (archivoXML.HasFile)
            {
                //archivo parametro con los datos de acceso
                sArchivo = archivoXML.FileContent;

            }
            //Abre el archivo de parametros
            XmlDocument xmlEntrada = new XmlDocument();
            // A null resolver stops Load from fetching external DTDs or entities that the uploaded
            // document refers to.
            xmlEntrada.XmlResolver = null;
            if (sArchivo != null)
            {
                // Malformed XML throws here, and this handler has no catch, so that exception goes
                // to ASP.NET rather than the label.
                xmlEntrada.Load(sArchivo);
                //Obtiene lsita de nodos
                XmlNodeList xLista = xmlEntrada.SelectNodes("/webService/datos");
                // Collects every validation message instead of stopping at the first, so the user
                // sees all problems at once.
                string sErrors = string.Empty;
                //DATOS ENTRADA

                string sUsuario = string.Empty;
                string sPass = string.Empty;
                string sAcuerdo = string.Empty;
                string sItem = string.Empty;
                string sCarpeta = string.Empty;
                string sNombreArch = string.Empty;

                // With several datos nodes, a later node's values overwrite earlier ones while
                // errors from all nodes are kept. With no datos node, nothing is flagged and empty
                // strings are passed on.
                foreach (XmlNode node in xLista)
                {
                    // SelectSingleNode tests for the child element, and the indexer reads the
                    // first child of that name, so a blank tag is reported apart from a missing
                    // one.
                    if (node.SelectSingleNode("usuario") != null)
                    {
                        sUsuario = node["usuario"].InnerText;
                        if (string.IsNullOrEmpty(sUsuario))
                            sErrors += " el campo usuario no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag USUARIO en XML";

                    if (node.SelectSingleNode("password") != null)
                    {
                        sPass = node["password"].InnerText;
                        if (string.IsNullOrEmpty(sPass))
                            sErrors += " el campo password no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag PASSWORD en XML";

                    if (node.SelectSingleNode("acuerdo") != null)
                    {
                        sAcuerdo = node["acuerdo"].InnerText;
                        if (string.IsNullOrEmpty(sAcuerdo))
                            sErrors += " el campo acuerdo no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag ACUERDO en XML";

                    if (node.SelectSingleNode("item") != null)
                    {
                        sItem = node["item"].InnerText;
                        if (string.IsNullOrEmpty(sItem))
                            sErrors += " el campo item no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag ITEM en XML";

                    if (node.SelectSingleNode("carpeta") != null)
                    {
                        sCarpeta = node["carpeta"].InnerText;
                        if (string.IsNullOrEmpty(sCarpeta))
                            sErrors += " el campo carpeta no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag CARPETA en XML";

                    if (node.SelectSingleNode("nombreArchivo") != null)
                    {
                        sNombreArch = node["nombreArchivo"].InnerText;
                        if (string.IsNullOrEmpty(sNombreArch))
                            sErrors += " el campo nombreArchivo no contiene datos ";
                    }
                    else
                        sErrors += "Falta el tag NOMBREARCHIVO en XML";
                }  //Fin de foreach

                if (!string.IsNullOrEmpty(sErrors)) {
                    lblResultado.Text = sErrors;
                }
                else{
                    // Reached only when no message was collected.
                    publicarArchivo(sUsuario, sPass, sAcuerdo, sItem, sCarpeta, sNombreArch);
                }

            }//Archivo parametro no tiene ruta
        }


        //Funcion que llama al servicio web, pasandole parametros
        private void publicarArchivo(string pUsuario, string pPass, string pAcuerdo, string pItem, string pCarpeta, string pNombreArch)
        {

            try
            {
                // lo primero es armar el NameValueCollection con los parametros que queres subir junto al archivo
                NameValueCollection nvc = new NameValueCollection();
                // These keys become the form field names the service receives; carpeta and
                // nombreArchivo are not sent as fields but are used locally and in the file part
                // header.
                nvc["user"] = pUsuario;
                nvc["password"] = pPass;
                nvc["idAcuerdo"] = pAcuerdo;
                nvc["idItem"] = pItem;

                //Ruta del archivo a publicar, que debe quedar dentro de la carpeta
                string sCarpeta = Path.GetFullPath(pCarpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string sRuta = Path.GetFullPath(Path.Combine(sCarpeta, pNombreArch));
                // The ordinal comparison is case-sensitive, so C:\Data\ and c:\data\ do not match.
                if (!sRuta.StartsWith(sCarpeta, StringComparison.Ordinal))
                {
                    lblResultado.Text = "El archivo " + pNombreArch + " no esta dentro de la carpeta " + pCarpeta;
                    return;
                }

                //Validacion del Certificado
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidarCertificado);
                //Mejora utilizacion en http
                ServicePointManager.Expect100Continue = false;
                //URL intercambio integracion
                string url = System.Web.Configuration.WebConfigurationManager.AppSettings["urlIntercambio"];
                //Parametro Boundary
                string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
                //HttpWebRequest a enviar al servicio
                HttpWebRequest _wref = (HttpWebRequest)WebRequest.Create(url);
                // The boundary comes from the current tick count in hex; every marker written
                // below must repeat it exactly.
                _wref.ContentType = "multipart/form-data; boundary=" + boundary;
                _wref.Method = "POST";
                _wref.KeepAlive = true;
                // Sends the credentials of the identity the page runs under if the server
                // challenges.
                _wref.Credentials = System.Net.CredentialCache.DefaultCredentials;
                // Llama al servicio
                Stream _requestStream = _wref.GetRequestStream();
                // Write the boundary to separate the paramaters, and the closing boundary.
                byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                // The closing marker ends in two dashes and is written only after the file bytes.
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                // format for POST field data must be in
                // the form "--delimiter\r\nContent-Disposition: form-data; name=\"Key\"\r\nValue" 
                string formdataTemplate = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}\r\n";
                // Write each of the form fields
                foreach (string key in nvc.Keys)
                {
                    // Then, for each parameter in the collection, we write the field with the delimiter.
                    string formitem = string.Format(formdataTemplate, key, nvc[key]);
                    // Each field part begins with its own --boundary line from the template. The
                    // fields are encoded as UTF-8 and the markers as ASCII, which agree because
                    // the boundary is plain ASCII.
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    _requestStream.Write(formitembytes, 0, formitembytes.Length);
                }

                // File data parameter.

                _requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                // The part header follows boundaryBytes and gives the service the field name file,
                // the caller's nombreArchivo as filename and a fixed octet-stream type.
                string headerTemplate = "Content-Disposition: form-data; name=\"file\"; filename=\"" +
                      pNombreArch + "\"" + "\r\nContent-Type: " + "application/octet-stream" + "\r\n\r\n";


                byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(headerTemplate);
                _requestStream.Write(headerBytes, 0, headerBytes.Length);

                // A missing file throws here, after the form fields were already written, and the
                // catch below shows the message.
                using (FileStream fileStream = new FileStream(sRuta, FileMode.Open, FileAccess.Read))
                {

                    // Write out the file contents.
                    byte[] buffer = new Byte[1024];
                    int bytesRead = 0;
                    // Copies in 1024-byte chunks. Read returns 0 only at end of file, and only
                    // bytesRead bytes of the last chunk are written.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        _requestStream.Write(buffer, 0, bytesRead);
                    } //Fin de while

                    
                    _requestStream.Write(trailer, 0, trailer.Length);

                    fileStream.Close();
                } //Fin del using fileStream
                // Closing the request stream completes the body before GetResponse waits for the
                // reply.
                _requestStream.Close();



                // Recupera la respuesta
                WebResponse webResponse = _wref.GetResponse();
                var stream = webResponse.GetResponseStream();
                var streamReader = new StreamReader(stream);

                // The whole reply is read as text; if it is not XML, LoadXml throws and the catch
                // shows that message.
                string response = streamReader.ReadToEnd();
                webResponse.Close();

                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.XmlResolver = null;
                xmlResponse.LoadXml(response);
                _wref = null;
                webResponse = null;


                //Obtiene el error o el mensaje
                string sResultado = "";
                // An ERROR/CAMPO element named mensaje takes priority over success text, and its
                // valor attribute holds the message.
                string sXPath = "/SERVICIO/ERROR/CAMPO[@nombre=\"mensaje\"]";
                if (xmlResponse.SelectSingleNode(sXPath) != null)
                {
                    //Muestra mensaje de error
                    sXPath = "/SERVICIO/ERROR/CAMPO[@nombre=\"mensaje\"]/@valor";
                    sResultado = xmlResponse.SelectSingleNode(sXPath).InnerText;
                }
                else {
                    //Muestra mensaje OK
                    sXPath = "/SERVICIO/DATOS/CAMPO[@nombre=\"Mensaje\"]/@valor";
                    // Success text comes from a DATOS/CAMPO named Mensaje with a capital M, since
                    // XPath matching is case-sensitive.
                    if (xmlResponse.SelectSingleNode(sXPath) != null)
                        sResultado = xmlResponse.SelectSingleNode(sXPath).InnerText;
                }

                // Covers a reply that has neither element or has an empty valor.
                if (string.IsNullOrEmpty(sResultado)){
                    sResultado = "Hubo algun error, intente nuevamente";
                }

                lblResultado.Text = sResultado;
            }
            catch (Exception ex)
            {
                // Failures from the path check, network, file access or reply parsing all end up
                // as plain text in the label.
                lblResultado.Text = ex.Message;
            }
        }
    }

}
