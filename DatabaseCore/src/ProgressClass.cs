/*
 * Carries one progress update: type, message, percent and a count out of a total; the constructor
 * empties message and zeroes numbers.
 */
using System;

namespace DatabaseCore
{
    public class ProgressClass
    {
        public string type { get; set; }

        public string message { get; set; }

        public float percent { get; set; }

        public int cnt { get; set; }

        public int tot { get; set; }

        public ProgressClass()
        {
            message = String.Empty;
            cnt = 0;
            tot = 0;
            percent = 0;
        }

    }

}
