/*
 * Valid is an alias of Ok (0) and Duplicate an alias of Duplicity (1), so only two distinct values
 * exist.
 */
namespace Sydenor.Backend.Project
{
    public enum ARAssetDataValidationState
    {
        Ok,
        Duplicity,
        Valid = Ok,
        Duplicate = Duplicity
    }
}
