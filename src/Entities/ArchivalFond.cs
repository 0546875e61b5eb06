/*
 * Entity holding a fond's number and name, both as strings.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class ArchivalFond : AbstractEntity
    {
        public string FondNumber { get; set; }
        public string FondName { get; set; }
    }
}
