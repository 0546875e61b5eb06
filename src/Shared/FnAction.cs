/*
 * Numbers the kinds of function action; values 4 and 6 are left unassigned.
 */
namespace ALSAVAN.Shared.Common.Bases;

public enum FnAction
{
    Read = 0,
    Insert = 1,
    Update = 2,
    Delete = 3,
    Export = 5,
    Identification = 7,
}
