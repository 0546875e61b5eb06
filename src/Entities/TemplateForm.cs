/*
 * Template file record linked to a DocumentForm by an int DocumentFormId. It stores a file name
 * and path, an S3 key and bucket, and RichEdit content.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class TemplateForm : AbstractEntity
    {
        public int DocumentFormId { get; set; }

        public string TemplateFileName { get; set; }

        public string TemplateFilePath { get; set; }

		public string S3Key { get; set; }

		public string S3BucketName { get; set; }

		public string RichEditTemplateContent { get; set; }

		/// <summary>
		/// Navigation to the DocumentForm whose key is held in DocumentFormId.
		/// </summary>
		public virtual DocumentForm DocumentForm { get; set; }
	}
}
