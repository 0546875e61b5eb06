/*
 * The number becomes the suffix of the Permission claim, so CanDelete requires a claim ending in
 * ":3".
 */
namespace ALSAVAN.Shared.Common.Bases;

/// <summary>Action codes passed to GetUserClaims.</summary>
public static class Authorize
{
    public const int CanView = 0;
    public const int CanInsert = 1;
    public const int CanDelete = 3;
    public const int CanExport = 5;
    public const int CanPrint = 6;
}
