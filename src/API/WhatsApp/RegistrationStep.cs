/*
 * Registration stages with explicit values 0 through 3, in the order declared.
 */
namespace API.WhatsApp;

public enum RegistrationStep
{
    AwaitingName = 0,
    AwaitingEmail = 1,
    AwaitingOccupation = 2,
    AwaitingJoiningCode = 3
}
