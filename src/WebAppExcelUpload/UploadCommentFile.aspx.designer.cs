namespace WebAppExcelUpload
{
    public partial class UploadCommentFile
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.FileUpload xclFileUpload;

        protected global::System.Web.UI.WebControls.Button btnsubmit;
    }
}
