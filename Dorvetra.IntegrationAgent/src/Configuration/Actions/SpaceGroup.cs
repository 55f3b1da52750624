/*
 * Plain data holder for a group, with identifiers, directory fields, member names and nested child
 * groups; the constructor creates both lists so a new instance starts with them empty.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
	public class SpaceGroup
	{
		public int Id { get; set; }
		public string SecurityId { get; set; }
		public int ParentId { get; set; }
		public string Name { get; set; }
		public string Key { get; set; }
		public string Dn { get; set; }
		public string MemberOf { get; set; }
		public List<string> Members { get; set; }
		public List<SpaceGroup> Children { get; set; }
		public string Origin { get; set; }
		public string OriginKey { get; set; }

		public SpaceGroup()
		{
			Children = new List<SpaceGroup>();
			Members = new List<string>();
		}
	}
}
