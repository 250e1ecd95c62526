namespace ServiceALVIRIO
{


    public partial class publicar
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.WebControls.FileUpload archivoXML;

        protected global::System.Web.UI.WebControls.Button btnAceptar3;

        protected global::System.Web.UI.WebControls.Label lblResultado;
    }
}
