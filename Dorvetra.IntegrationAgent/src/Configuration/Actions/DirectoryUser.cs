/*
 * Plain data holder for one directory user: an identifier pair (Dn, OriginKey) plus name, email,
 * job, location, phone and localization strings, all settable and with no validation.
 */
namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    public class DirectoryUser
    {
        public string Dn { get; set; }
        public string OriginKey { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Title { get; set; }
        public string Department { get; set; }
        public string Country { get; set; }
        public string Telephone { get; set; }
        public string LocalizationCode { get; set; }
    }
}
