namespace ALSAVAN.Shared.Common.Utilities;

/// <summary>
/// Same values as FnAction Read, Insert, Update and Delete.
/// </summary>
public enum functionPers
{
    view = 0,
    add = 1,
    update = 2,
    delete = 3,
}
