/*
 * A plain data holder with no behavior: the user's id, origin fields, contact details, a disabled
 * flag, and the groups the user belongs to, each given by id and name in the nested SpaceGroup.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// One domain user as returned by the users API.
    /// </summary>
    public class DomainUsersGetResult
    {
        public int UserId { get; set; }
        public string Origin { get; set; }
        public string OriginKey { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Title { get; set; }
        public string Department { get; set; }
        public string Country { get; set; }
        public string Telephone { get; set; }
        public bool Disabled { get; set; }
        public List<SpaceGroup> Groups { get; set; }

        /// <summary>
        /// The post request's group type names its id GroupId instead, so objects of one cannot be
        /// copied into the other by matching property names.
        /// </summary>
        public class SpaceGroup
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}
