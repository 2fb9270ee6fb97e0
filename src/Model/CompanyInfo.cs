/*
 * Holds the related members of a company, starting as an empty list.
 */
using System.Collections.Generic;

namespace MeltaNor.Model
{
    public class CompanyInfo
    {
        public List<RelatedMember> RelatedMembers { get; set; } = new List<RelatedMember>();
    }
}
