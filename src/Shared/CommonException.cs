namespace ALSAVAN.Shared.Common.Bases.Exceptions;

/// <summary>An error with the code that the API answers with (see Program.cs).</summary>
public class CommonException : Exception
{
    public int StatusCode { get; }

    public CommonException(string message, int code = 500) : base(message)
    {
        StatusCode = code;
    }
}
