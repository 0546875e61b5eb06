/*
 * Form definition with code, name and description strings. TemplateForm links to it through
 * DocumentFormId.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class DocumentForm : AbstractEntity
    {
        public string FormCode { get; set; }
        public string FormName { get; set; }
        public string Description { get; set; }
    }
}
