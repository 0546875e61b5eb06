/*
 * Declares ArchiveModel as a class with no members in this namespace.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class ArchiveModel
{
}
