// Sustituto del servicio de intercambio (no es el servicio real): escucha en 127.0.0.1:8081,
// lee el multipart/form-data tal como lo escribe publicarArchivo en src/Publicar.aspx.cs,
// guarda el archivo en <carpeta>/<acuerdo>/<item>/<nombre> y responde el XML que lee la pagina.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

string carpetaDestino = args.Length > 0 ? args[0] : "/tmp/intercambio";
HttpListener escucha = new HttpListener();
escucha.Prefixes.Add("http://127.0.0.1:8081/Intercambio/publicarArchivoPorServicio.do/");
escucha.Start();
Console.WriteLine("Intercambio escuchando en 127.0.0.1:8081, guarda en " + carpetaDestino);

while (true)
{
    HttpListenerContext contexto = escucha.GetContext();
    try
    {
        byte[] respuesta = Encoding.UTF8.GetBytes(Publicar(contexto.Request, carpetaDestino).ToString());
        contexto.Response.ContentType = "text/xml; charset=utf-8";
        contexto.Response.OutputStream.Write(respuesta);
        contexto.Response.Close();
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("Error al atender el pedido: " + ex.Message);
        contexto.Response.Abort();
    }
}

static XElement Publicar(HttpListenerRequest pedido, string carpetaDestino)
{
    Match mBoundary = Regex.Match(pedido.ContentType ?? "", "boundary=(.+)$");
    if (!mBoundary.Success)
        return Respuesta("ERROR", "mensaje", "El pedido no es multipart/form-data");

    MemoryStream lectura = new MemoryStream();
    pedido.InputStream.CopyTo(lectura);
    byte[] cuerpo = lectura.ToArray();
    string delimitador = "--" + mBoundary.Groups[1].Value;
    // Como todo lector de multipart, exige el boundary de cierre al final del cuerpo
    if (!Encoding.ASCII.GetString(cuerpo).TrimEnd().EndsWith(delimitador + "--"))
        return Respuesta("ERROR", "mensaje", "El cuerpo multipart no termina con el boundary de cierre");
    Dictionary<string, byte[]> campos = new Dictionary<string, byte[]>();
    string nombreArchivo = null;
    foreach (byte[] parte in Partes(cuerpo, Encoding.ASCII.GetBytes(delimitador)))
    {
        int finCabecera = Buscar(parte, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
        if (finCabecera < 0)
            continue;
        string cabecera = Encoding.UTF8.GetString(parte, 0, finCabecera);
        Match mNombre = Regex.Match(cabecera, "name=\"([^\"]*)\"");
        if (!mNombre.Success)
            continue;
        Match mArchivo = Regex.Match(cabecera, "filename=\"([^\"]*)\"");
        if (mArchivo.Success)
            nombreArchivo = mArchivo.Groups[1].Value;
        // El contenido termina en el \r\n que precede al siguiente boundary
        int largo = parte.Length - finCabecera - 4;
        if (largo >= 2 && parte[parte.Length - 2] == '\r' && parte[parte.Length - 1] == '\n')
            largo -= 2;
        campos[mNombre.Groups[1].Value] = parte.AsSpan(finCabecera + 4, largo).ToArray();
    }

    Dictionary<string, string> valores = new Dictionary<string, string>();
    foreach (string campo in new[] { "user", "password", "idAcuerdo", "idItem" })
    {
        if (!campos.ContainsKey(campo))
            return Respuesta("ERROR", "mensaje", "Falta el campo " + campo);
        valores[campo] = Encoding.UTF8.GetString(campos[campo]);
        if (valores[campo].Trim().Length == 0)
            return Respuesta("ERROR", "mensaje", "El campo " + campo + " no contiene datos");
    }
    if (!campos.ContainsKey("file") || string.IsNullOrEmpty(Path.GetFileName(nombreArchivo)))
        return Respuesta("ERROR", "mensaje", "Falta el archivo a publicar");
    byte[] contenido = campos["file"];
    if (contenido.Length == 0)
        return Respuesta("ERROR", "mensaje", "El archivo " + nombreArchivo + " no contiene datos");

    string carpeta = Path.Combine(carpetaDestino, Path.GetFileName(valores["idAcuerdo"]), Path.GetFileName(valores["idItem"]));
    Directory.CreateDirectory(carpeta);
    File.WriteAllBytes(Path.Combine(carpeta, Path.GetFileName(nombreArchivo)), contenido);
    return Respuesta("DATOS", "Mensaje", "Archivo " + nombreArchivo + " publicado (" + contenido.Length +
        " bytes) para el acuerdo " + valores["idAcuerdo"] + ", item " + valores["idItem"]);
}

// Trozos del cuerpo entre cada boundary, sin el \r\n que sigue al boundary
static IEnumerable<byte[]> Partes(byte[] cuerpo, byte[] boundary)
{
    int inicio = Buscar(cuerpo, boundary, 0);
    while (inicio >= 0)
    {
        int desde = inicio + boundary.Length + 2;
        int siguiente = Buscar(cuerpo, boundary, desde);
        if (siguiente < 0)
            yield break;
        yield return cuerpo.AsSpan(desde, siguiente - desde).ToArray();
        inicio = siguiente;
    }
}

static int Buscar(byte[] datos, byte[] patron, int desde)
{
    int i = datos.AsSpan(Math.Min(desde, datos.Length)).IndexOf(patron);
    return i < 0 ? -1 : i + desde;
}

static XElement Respuesta(string seccion, string nombre, string valor)
{
    return new XElement("SERVICIO", new XElement(seccion,
        new XElement("CAMPO", new XAttribute("nombre", nombre), new XAttribute("valor", valor))));
}
