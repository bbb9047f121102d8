// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.Common:
// only the members that TFSWorkItemLink reaches.

namespace Microsoft.TeamFoundation
{
    /// <summary>
    /// Names of the registered link types to artifacts
    /// </summary>
    public static class ArtifactLinkIds
    {
        public const string Changeset = "Fixed in Changeset";
    }
}
