using System;
using System.Collections.Generic;

namespace ClumsyDance.Example
{
    public static class FollowJobs
    {
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
        }
    }
}
