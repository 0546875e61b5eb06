/*
 * Declares two entity states: Active as 1 and Deleted as 99.
 */
namespace ALSAVAN.Shared.Common.ViewModels.Entities;

public enum EntityStatusEnum
{
    Active = 1,
    Deleted = 99,
}
