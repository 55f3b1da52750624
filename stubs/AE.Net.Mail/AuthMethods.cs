// Stands in for AE.Net.Mail.AuthMethods from the unserved AE.Net.Mail library.
namespace AE.Net.Mail
{
    public enum AuthMethods
    {
        Login,
    }
}
