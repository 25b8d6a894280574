/*
 * Reasons a project name is rejected; codes start at 1.
 */
namespace Sydenor.Backend.Project
{
    public enum InvalidProjectNameErrorCode
    {
        Unknown = 1,
        NameIsEmpty = 2,
        NameContainsInvalidCharacter = 3,
        NameIsAlreadyUsed = 4
    }
}
