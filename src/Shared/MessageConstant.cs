namespace ALSAVAN.Shared.Common.Constants;

/// <summary>Meta codes of the upload service; 600 marks a rejected file.</summary>
public static class MessageConstant
{
    public const int Code200 = 200;
    public const int Code500 = 500;
    public const int Code600 = 600;
}
