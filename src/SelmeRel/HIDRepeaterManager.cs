/*
 * Holds the process-wide list of active repeaters; callers lock the list itself.
 */
using System.Collections.Generic;

namespace SelmeRel
{
    public class HIDRepeaterManager
    {
        public HIDRepeaterManager()
        {
        }

        public static List<HIDRepeater> repeaters = new List<HIDRepeater>();
    }
}
