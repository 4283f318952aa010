/*
 * Declares a contract with one method taking three strings and returning a string.
 */
namespace CalreMex
{
    public interface IPdsNotification
    {
        string Notification(string evento, string datiXml, string custom);
    }
}
