/*
 * Data object holding member user, member group and group object ids.
 */
using System;

namespace FenriRix
{
    public class TaltatroGroupRelation : TaltatroObject
    {
        public String MemberUserObjectId;
        public String MemberGroupObjectId;
        public String GroupObjectId;
    }
}
