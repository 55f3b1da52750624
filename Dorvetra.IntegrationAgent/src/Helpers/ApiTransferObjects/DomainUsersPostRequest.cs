/*
 * Request body grouping users under one Origin; each DomainUser carries its id, OriginKey, contact
 * and localization fields, a SpacePermissions set and a list of groups, and no member has behavior
 * of its own.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Request body for adding or updating domain users of one origin.
    /// </summary>
    public class DomainUsersPostRequest
    {
        public string Origin { get; set; }
        public DomainUser[] Users { get; set; }

        public class DomainUser
        {
            public int UserId { get; set; }
            public string OriginKey { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string LocalizationCode { get; set; }
            public string Title { get; set; }
            public string Department { get; set; }
            public string Country { get; set; }
            public string Telephone { get; set; }
            /// <summary>
            /// A new SpacePermissions has all four flags false until they are set.
            /// </summary>
            public SpacePermissions SpacePermissions { get; set; }
            /// <summary>
            /// Left null unless assigned, since the property has no initializer.
            /// </summary>
            public List<SpaceGroup> Groups { get; set; }
        }

        public class SpacePermissions
        {
            public bool View { get; set; }
            public bool Model { get; set; }
            public bool Build { get; set; }
            public bool Run { get; set; }
        }

        public class SpaceGroup
        {
            /// <summary>
            /// Named GroupId here, while the users GET result's group type calls its id Id.
            /// </summary>
            public int GroupId { get; set; }
            public string Name { get; set; }
        }
    }
}
