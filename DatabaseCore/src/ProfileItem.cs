/*
 * Holds a profile's name, guid, source and optional subscriber flag; ToString returns the name as
 * stored.
 */
using System;

namespace DatabaseCore
{
    public class ProfileItem
    {
        public String name { get; set; }
        public String guid { get; set; }
        public String source { get; set; }
        public Boolean? IsSubscriber { get; set; }

        public override string ToString()
        {
            return name;
        }
    }

}
