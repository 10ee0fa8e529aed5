/*
 * A builder contract whose Build call produces an array of registrations.
 */
namespace Sellerix.IOC
{
    interface IRegistrationBuilder
    {
        IRegistration[] Build();
    }
}
