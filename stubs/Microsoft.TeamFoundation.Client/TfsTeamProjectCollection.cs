// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.Client:
// only the members that TFSWorkItemLink reaches.
using System;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// A connection to the team project collection at a URI
    /// </summary>
    public class TfsTeamProjectCollection
    {
        public TfsTeamProjectCollection(Uri uri)
        {
        }

        /// <summary>
        /// Create the service of the given type (such as VersionControlServer) for this collection
        /// </summary>
        public object GetService(Type serviceType)
        {
            return Activator.CreateInstance(serviceType, this);
        }
    }
}
